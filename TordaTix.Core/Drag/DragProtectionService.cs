/*
 * Tracks per-button drag state and holds back a button's release while it is dragging, so that a
 * short release followed quickly by a new press is swallowed and the button stays down. HandleMove
 * switches a held button into drag protection once it has been down long enough and has moved far
 * enough from where it went down. While the button is protected, HandleProtectedUp blocks the real
 * release and opens a pending window of DragReleaseTimeoutMilliseconds. HandleProtectedDown
 * absorbs a press that arrives inside that window, or settles the release if the press comes
 * later. The release is finally sent as a synthetic Up by HandleProtectedUp, by
 * ProcessDeferredRelease, or by an expiry stored in ExpiredPendingRelease, while TrackAllowedDown
 * and TrackAllowedUp reset the state around presses and releases that are let through.
 */
using TordaTix.Abstractions.Models;
using TordaTix.Core.Filtering;

namespace TordaTix.Core.Drag;

public sealed class DragProtectionService
{
    /// <summary>
    /// A release at least this many milliseconds after the initial press counts as a completed hold
    /// in FinalizePendingRelease. For example, a press at 5000 released at 5250 gives 250, so the
    /// hold timestamp is recorded.
    /// </summary>
    private const int HoldRecognitionMilliseconds = 200;

    /// <summary>
    /// Clears the press flags and all pending release and press data. It leaves the initial press
    /// position and time, the last move time and the last up time untouched.
    /// </summary>
    internal void Reset(ButtonRuntimeState state)
    {
        state.IsDown = false;
        state.IsDragProtected = false;
        state.HasReachedDragMovementThreshold = false;
        state.HasPendingSyntheticRelease = false;
        state.HasPendingSyntheticPress = false;
        state.PendingReleaseTimestampMilliseconds = null;
        state.PendingSyntheticPressTimestampMilliseconds = null;
        state.PendingSyntheticPressIntervalSinceLastUpMilliseconds = null;
        state.PendingSyntheticPressX = 0;
        state.PendingSyntheticPressY = 0;
        state.PendingFalseClickUpTimestampMilliseconds = null;
        state.LastCompletedHoldUpTimestampMilliseconds = null;
        state.SegmentDownTimestampMilliseconds = 0;
    }

    public FilterDecision HandleMove(
        MouseInputEvent mouseEvent,
        ButtonStateTracker stateTracker,
        AppSettings settings)
    {
        // Only buttons currently held are considered, and each is checked against its own
        // settings.
        var pressedButtons = stateTracker.GetPressedButtons();

        foreach (var state in pressedButtons)
        {
            var buttonSettings = settings.GetButtonSettings(state.Button);
            if (!buttonSettings.IsDragFixEnabled)
            {
                continue;
            }

            // The move time is recorded even for buttons that are already protected, before the
            // protection check skips them.
            state.LastMoveTimestampMilliseconds = mouseEvent.TimestampMilliseconds;

            if (state.IsDragProtected)
            {
                continue;
            }

            var pressDurationMilliseconds = mouseEvent.TimestampMilliseconds - state.InitialDownTimestampMilliseconds;
            var deltaX = mouseEvent.X - state.InitialDownX;
            var deltaY = mouseEvent.Y - state.InitialDownY;
            // Squared distances are compared so no square root is needed. With a threshold of 4,
            // the limit is 16, and a move of 3 and 3 pixels gives 18, which counts as beyond.
            var distanceSquared = deltaX * deltaX + deltaY * deltaY;
            var thresholdSquared =
                buttonSettings.DragMovementThresholdPixels * buttonSettings.DragMovementThresholdPixels;
            var hasMovedBeyondThreshold = distanceSquared >= thresholdSquared;
            if (hasMovedBeyondThreshold)
            {
                // This flag is set as soon as the distance is reached, even if the activation
                // delay has not passed yet.
                state.HasReachedDragMovementThreshold = true;
            }

            // Protection needs both conditions: the time since the initial press must be at least
            // the delay, and the pointer must have moved beyond the threshold.
            if (pressDurationMilliseconds < buttonSettings.DragActivationDelayMilliseconds ||
                !hasMovedBeyondThreshold)
            {
                continue;
            }

            state.IsDragProtected = true;
            // Returns at the first button that enters protection, so any later pressed buttons are
            // not examined or timestamped for this move.
            return FilterDecision.Allow(mouseEvent, FilterDecisionKind.EnteredDragProtection);
        }

        return FilterDecision.Allow(mouseEvent, FilterDecisionKind.Allowed);
    }

    internal FilterDecision HandleProtectedUp(
        MouseInputEvent mouseEvent,
        ButtonRuntimeState state,
        ButtonFilterSettings settings)
    {
        // Duration is measured from the last absorbed re-press if there is one, otherwise from the
        // initial press.
        var pressDurationMilliseconds = GetSegmentDurationMilliseconds(state, mouseEvent.TimestampMilliseconds);

        if (state.HasPendingSyntheticRelease)
        {
            // If no release time is stored, the current time is used instead, so the elapsed time
            // becomes zero.
            var timeoutElapsedMilliseconds =
                mouseEvent.TimestampMilliseconds - (state.PendingReleaseTimestampMilliseconds ?? mouseEvent.TimestampMilliseconds);
            // The window has already run out, so the synthetic Up is sent right away with this
            // event's timestamp.
            if (timeoutElapsedMilliseconds >= settings.DragReleaseTimeoutMilliseconds)
            {
                return FinalizePendingRelease(state.Button, state, mouseEvent.TimestampMilliseconds);
            }

            // Example: with a timeout of 120 and a pending release at 1000, an up at 1050 gives 50
            // elapsed, leaving 70 for the deferred release.
            var remainingTimeoutMilliseconds =
                settings.DragReleaseTimeoutMilliseconds - (int)timeoutElapsedMilliseconds;
            return FilterDecision.Block(
                mouseEvent,
                FilterDecisionKind.SuppressedDuringDragProtection,
                pressDurationMilliseconds: pressDurationMilliseconds,
                deferredRelease: new DeferredMouseButtonRelease(
                    mouseEvent.Button,
                    remainingTimeoutMilliseconds));
        }

        // This is the first release during protection. It is blocked and starts the pending
        // window, and a deferred release is scheduled for the full timeout.
        state.HasPendingSyntheticRelease = true;
        state.PendingReleaseTimestampMilliseconds = mouseEvent.TimestampMilliseconds;
        state.LastCompletedHoldUpTimestampMilliseconds = null;
        return FilterDecision.Block(
            mouseEvent,
            FilterDecisionKind.SuppressedDuringDragProtection,
            pressDurationMilliseconds: pressDurationMilliseconds,
            deferredRelease: new DeferredMouseButtonRelease(
                mouseEvent.Button,
                settings.DragReleaseTimeoutMilliseconds));
    }

    internal FilterDecision? HandleProtectedDown(
        MouseInputEvent mouseEvent,
        ButtonRuntimeState state,
        ButtonFilterSettings settings)
    {
        // A press while protected with no release pending is simply blocked.
        if (!state.HasPendingSyntheticRelease || state.PendingReleaseTimestampMilliseconds is null)
        {
            return FilterDecision.Block(
                mouseEvent,
                FilterDecisionKind.SuppressedDuringDragProtection);
        }

        var interpressGapMilliseconds =
            mouseEvent.TimestampMilliseconds - state.PendingReleaseTimestampMilliseconds.Value;
        // The comparison is strict, so a gap equal to the timeout still counts as inside the
        // window. With a timeout of 100 and a pending release at 1000, a press at 1100 is
        // absorbed.
        if (interpressGapMilliseconds > settings.DragReleaseTimeoutMilliseconds)
        {
            ExpirePendingRelease(state, settings);
            // The release is settled and stored, and null leaves this press undecided here.
            return null;
        }

        // The pending release is cancelled and the button stays down. A new segment starts at this
        // press, so the next protected up measures from here.
        state.HasPendingSyntheticRelease = false;
        state.PendingReleaseTimestampMilliseconds = null;
        state.IsDown = true;
        state.LastCompletedHoldUpTimestampMilliseconds = null;
        state.SegmentDownTimestampMilliseconds = mouseEvent.TimestampMilliseconds;
        return FilterDecision.Block(
            mouseEvent,
            FilterDecisionKind.SuppressedDuringDragProtection,
            interpressGapMilliseconds,
            null,
            null,
            null,
            null,
            mouseEvent.Button);
    }

    internal FilterDecision? ProcessDeferredRelease(
        MouseButton button,
        long timestampMilliseconds,
        ButtonRuntimeState state,
        ButtonFilterSettings settings)
    {
        // A release that a later press settled before the deferred timer fired is emitted now.
        if (state.ExpiredPendingRelease is { } expiredPendingRelease)
        {
            state.ExpiredPendingRelease = null;
            return expiredPendingRelease;
        }

        // Nothing is pending, so the timer firing produces no event.
        if (!state.HasPendingSyntheticRelease || state.PendingReleaseTimestampMilliseconds is null)
        {
            return null;
        }

        // The synthetic Up is never stamped earlier than the end of the window. With a pending
        // release at 1000 and a timeout of 80, a timer firing at 1075 gives 1080, while one firing
        // at 1090 gives 1090.
        var releaseTimestampMilliseconds = Math.Max(
            timestampMilliseconds,
            state.PendingReleaseTimestampMilliseconds.Value + settings.DragReleaseTimeoutMilliseconds);
        return FinalizePendingRelease(button, state, releaseTimestampMilliseconds);
    }

    internal void ExpirePendingRelease(
        ButtonRuntimeState state,
        ButtonFilterSettings settings)
    {
        // Does nothing unless a release is pending with a stored timestamp.
        if (!state.HasPendingSyntheticRelease || state.PendingReleaseTimestampMilliseconds is null)
        {
            return;
        }

        // The settled release is kept for the deferred call, which emits it.
        state.ExpiredPendingRelease = FinalizePendingRelease(
            state.Button,
            state,
            state.PendingReleaseTimestampMilliseconds.Value + settings.DragReleaseTimeoutMilliseconds);
    }

    internal void ExpirePendingReleaseIfElapsed(
        ButtonRuntimeState state,
        ButtonFilterSettings settings,
        long timestampMilliseconds)
    {
        if (!state.HasPendingSyntheticRelease || state.PendingReleaseTimestampMilliseconds is null)
        {
            return;
        }

        // Expires only when at least the full timeout has passed since the pending release.
        if (timestampMilliseconds - state.PendingReleaseTimestampMilliseconds.Value <
            settings.DragReleaseTimeoutMilliseconds)
        {
            return;
        }

        ExpirePendingRelease(state, settings);
    }

    internal void TrackAllowedDown(
        MouseInputEvent mouseEvent,
        ButtonRuntimeState state)
    {
        // A press that is let through starts a fresh gesture, with every flag cleared and the
        // pending data dropped.
        state.IsDown = true;
        state.IsDragProtected = false;
        state.HasReachedDragMovementThreshold = false;
        state.HasPendingSyntheticRelease = false;
        state.HasPendingSyntheticPress = false;
        state.PendingReleaseTimestampMilliseconds = null;
        // A press that reached the system holds the button down again, so a release settled
        // before it is no longer emitted.
        state.ExpiredPendingRelease = null;
        state.PendingSyntheticPressTimestampMilliseconds = null;
        state.PendingSyntheticPressIntervalSinceLastUpMilliseconds = null;
        state.PendingSyntheticPressX = 0;
        state.PendingSyntheticPressY = 0;
        state.PendingFalseClickUpTimestampMilliseconds = null;
        state.LastCompletedHoldUpTimestampMilliseconds = null;
        // The initial time and position become the reference for HandleMove's delay and distance
        // checks, and for hold detection.
        state.InitialDownTimestampMilliseconds = mouseEvent.TimestampMilliseconds;
        state.SegmentDownTimestampMilliseconds = mouseEvent.TimestampMilliseconds;
        state.LastMoveTimestampMilliseconds = mouseEvent.TimestampMilliseconds;
        state.InitialDownX = mouseEvent.X;
        state.InitialDownY = mouseEvent.Y;
    }

    internal void TrackAllowedUp(
        MouseInputEvent mouseEvent,
        ButtonRuntimeState state,
        bool completedHold)
    {
        state.IsDown = false;
        state.IsDragProtected = false;
        state.HasReachedDragMovementThreshold = false;
        state.HasPendingSyntheticRelease = false;
        state.HasPendingSyntheticPress = false;
        state.PendingReleaseTimestampMilliseconds = null;
        state.PendingSyntheticPressTimestampMilliseconds = null;
        state.PendingSyntheticPressIntervalSinceLastUpMilliseconds = null;
        state.PendingSyntheticPressX = 0;
        state.PendingSyntheticPressY = 0;
        state.PendingFalseClickUpTimestampMilliseconds = null;
        // The caller decides whether this release counts as a completed hold. This method only
        // records the timestamp when it does.
        state.LastCompletedHoldUpTimestampMilliseconds = completedHold
            ? mouseEvent.TimestampMilliseconds
            : null;
        state.LastUpTimestampMilliseconds = mouseEvent.TimestampMilliseconds;
        // Zero marks that no segment is open, so GetSegmentDurationMilliseconds falls back to the
        // initial press time.
        state.SegmentDownTimestampMilliseconds = 0;
    }

    private static long GetPressDurationMilliseconds(
        ButtonRuntimeState state,
        long timestampMilliseconds)
    {
        // The result is clamped at zero, so an out-of-order timestamp gives zero rather than a
        // negative duration.
        return Math.Max(0, timestampMilliseconds - state.InitialDownTimestampMilliseconds);
    }

    private static long GetSegmentDurationMilliseconds(
        ButtonRuntimeState state,
        long timestampMilliseconds)
    {
        // A segment start of zero means no re-press has been absorbed since the reset. Example:
        // initial press at 1000, segment start at 1400, event at 1500 gives 100.
        var segmentReferenceTimestampMilliseconds = state.SegmentDownTimestampMilliseconds > 0
            ? state.SegmentDownTimestampMilliseconds
            : state.InitialDownTimestampMilliseconds;

        return Math.Max(0, timestampMilliseconds - segmentReferenceTimestampMilliseconds);
    }

    private static FilterDecision FinalizePendingRelease(
        MouseButton button,
        ButtonRuntimeState state,
        long releaseTimestampMilliseconds)
    {
        // Hold detection uses the whole press from the initial down, not just the current segment.
        var pressDurationMilliseconds = GetPressDurationMilliseconds(state, releaseTimestampMilliseconds);
        state.LastCompletedHoldUpTimestampMilliseconds =
            pressDurationMilliseconds >= HoldRecognitionMilliseconds
                ? releaseTimestampMilliseconds
                : null;
        state.IsDown = false;
        state.IsDragProtected = false;
        state.HasReachedDragMovementThreshold = false;
        state.HasPendingSyntheticRelease = false;
        state.HasPendingSyntheticPress = false;
        state.PendingReleaseTimestampMilliseconds = null;
        state.PendingSyntheticPressTimestampMilliseconds = null;
        state.PendingSyntheticPressIntervalSinceLastUpMilliseconds = null;
        state.PendingSyntheticPressX = 0;
        state.PendingSyntheticPressY = 0;
        state.LastUpTimestampMilliseconds = releaseTimestampMilliseconds;
        state.SegmentDownTimestampMilliseconds = 0;
        // Builds a new Up event for the button at the settled timestamp, with the remaining three
        // constructor arguments set to zero.
        return FilterDecision.Allow(
            new MouseInputEvent(
                releaseTimestampMilliseconds,
                MouseAction.Up,
                button,
                0,
                0,
                0),
            FilterDecisionKind.ReleasedDragProtection,
            pressDurationMilliseconds: pressDurationMilliseconds);
    }
}
