/*
 * Decides for each mouse event whether it is allowed or blocked, and keeps per-button and wheel
 * state so later events are judged against earlier ones. ProcessEvent runs Evaluate, which hands
 * moves and protected presses or releases to DragProtectionService, wheel ticks to EvaluateWheel,
 * and ordinary presses to an interval check against per-button settings read fresh on every call.
 * A press that comes too soon after the last release is blocked and parked in ButtonRuntimeState;
 * ProcessDeferredPress can later replay it, while an Up arriving first discards it. Every
 * decision, including deferred ones, goes through RegisterDecision so diagnostics, log, analytics
 * and calibration all see the same stream. Button state lives in the shared ButtonStateTracker,
 * while wheel state belongs to this instance alone.
 */
using TordaTix.Abstractions.Contracts;
using TordaTix.Abstractions.Models;
using TordaTix.Core.Analytics;
using TordaTix.Core.Calibration;
using TordaTix.Core.Drag;
using TordaTix.Core.Logging;

namespace TordaTix.Core.Filtering;

public sealed class ClickFilterEngine : IMouseFilterService
{
    /// <summary>
    /// Minimum press length, in milliseconds, for a release to count as a completed hold; with drag
    /// fix on, a shorter DragActivationDelayMilliseconds takes its place.
    /// </summary>
    private const int HoldRecognitionMilliseconds = 200;

    private readonly IAppSettingsService _settingsService;
    private readonly ButtonStateTracker _buttonStateTracker;
    private readonly DragProtectionService _dragProtectionService;
    private readonly ClickLogService _clickLogService;
    private readonly ClickAnalyticsService _clickAnalyticsService;
    private readonly CalibrationSessionService _calibrationSessionService;
    private readonly IDiagnosticsService? _diagnosticsService;
    /// <summary>
    /// One wheel state for the whole engine, not per button; only allowed ticks update it.
    /// </summary>
    private readonly WheelRuntimeState _wheelState = new();

    public ClickFilterEngine(
        IAppSettingsService settingsService,
        ButtonStateTracker buttonStateTracker,
        DragProtectionService dragProtectionService,
        ClickLogService clickLogService,
        ClickAnalyticsService clickAnalyticsService,
        CalibrationSessionService calibrationSessionService,
        IDiagnosticsService? diagnosticsService = null)
    {
        _settingsService = settingsService;
        _buttonStateTracker = buttonStateTracker;
        _dragProtectionService = dragProtectionService;
        _clickLogService = clickLogService;
        _clickAnalyticsService = clickAnalyticsService;
        _calibrationSessionService = calibrationSessionService;
        _diagnosticsService = diagnosticsService;
    }

    /// <summary>
    /// Every incoming event yields exactly one decision, and that decision is always registered
    /// before being returned.
    /// </summary>
    public FilterDecision ProcessEvent(MouseInputEvent mouseEvent)
    {
        var decision = Evaluate(mouseEvent);
        return RegisterDecision(decision);
    }

    /// <summary>
    /// Replays a press that Evaluate parked as a suspected false double click. It returns null when
    /// nothing is parked, for example because the button's Up already arrived and discarded it. The
    /// restored Down keeps the original timestamp and coordinates, and the press duration reports
    /// how long it was held back: parked at 1000 and restored at 1080 gives 80.
    /// </summary>
    public FilterDecision? ProcessDeferredPress(MouseButton button, long timestampMilliseconds)
    {
        // None is never deferred, so there is nothing to restore or release for it.
        if (button is MouseButton.None)
        {
            return null;
        }

        var state = _buttonStateTracker.Get(button);
        // The flag, the timestamp and the interval are set together in Evaluate, so all three must
        // be present to rebuild the event.
        if (!state.HasPendingSyntheticPress ||
            state.PendingSyntheticPressTimestampMilliseconds is not { } pendingSyntheticPressTimestamp ||
            state.PendingSyntheticPressIntervalSinceLastUpMilliseconds is not { } pendingSyntheticPressIntervalSinceLastUpMilliseconds)
        {
            return null;
        }

        var restoredEvent = new MouseInputEvent(
            pendingSyntheticPressTimestamp,
            MouseAction.Down,
            button,
            state.PendingSyntheticPressX,
            state.PendingSyntheticPressY);

        // Clearing the false-click marker here means the button's next Up is treated as the
        // release of a normal press rather than suppressed.
        state.HasPendingSyntheticPress = false;
        state.PendingSyntheticPressTimestampMilliseconds = null;
        state.PendingSyntheticPressIntervalSinceLastUpMilliseconds = null;
        state.PendingSyntheticPressX = 0;
        state.PendingSyntheticPressY = 0;
        state.PendingFalseClickUpTimestampMilliseconds = null;
        _dragProtectionService.TrackAllowedDown(restoredEvent, state);

        // Clamped so a call timestamp earlier than the parked press yields 0 instead of a negative
        // delay.
        var restoredDelayMilliseconds = Math.Max(0, timestampMilliseconds - pendingSyntheticPressTimestamp);
        var restoredDecision = FilterDecision.Allow(
            restoredEvent,
            FilterDecisionKind.ReturnedAfterFalseDoubleClick,
            intervalSinceLastUpMilliseconds: pendingSyntheticPressIntervalSinceLastUpMilliseconds,
            pressDurationMilliseconds: restoredDelayMilliseconds);
        return RegisterDecision(restoredDecision);
    }

    /// <summary>
    /// Deferred releases exist only under drag fix, so the work is delegated entirely to
    /// DragProtectionService; a null result is passed back without being registered.
    /// </summary>
    public FilterDecision? ProcessDeferredRelease(MouseButton button, long timestampMilliseconds)
    {
        if (button is MouseButton.None)
        {
            return null;
        }

        var settings = _settingsService.GetCurrent().GetButtonSettings(button);
        if (!settings.IsDragFixEnabled)
        {
            return null;
        }

        var state = _buttonStateTracker.Get(button);
        var decision = _dragProtectionService.ProcessDeferredRelease(button, timestampMilliseconds, state, settings);
        return decision is null ? null : RegisterDecision(decision);
    }

    /// <summary>
    /// Fans the decision out to diagnostics (when present), the click log, analytics and
    /// calibration, in that order, and returns the same instance.
    /// </summary>
    private FilterDecision RegisterDecision(FilterDecision decision)
    {
        _diagnosticsService?.RegisterEvent(decision, DateTimeOffset.UtcNow);
        _clickLogService.Register(decision);
        _clickAnalyticsService.Register(decision);
        _calibrationSessionService.Register(decision);
        return decision;
    }

    /// <summary>
    /// Settings are read once, so a single event is judged against one consistent snapshot. Moves
    /// and wheel ticks are routed out before any per-button state is touched.
    /// </summary>
    private FilterDecision Evaluate(MouseInputEvent mouseEvent)
    {
        var settings = _settingsService.GetCurrent();

        if (mouseEvent.Action == MouseAction.Move)
        {
            // Moves receive the whole tracker rather than one button's state, because a move can
            // matter to any button that is held.
            return _dragProtectionService.HandleMove(mouseEvent, _buttonStateTracker, settings);
        }

        if (mouseEvent.Action == MouseAction.Wheel)
        {
            return EvaluateWheel(mouseEvent, settings.Wheel);
        }

        // Actions other than Move or Wheel that carry no button pass through untouched, and no
        // button state is read.
        if (mouseEvent.Button == MouseButton.None)
        {
            return FilterDecision.Allow(mouseEvent);
        }

        var state = _buttonStateTracker.Get(mouseEvent.Button);
        var buttonSettings = settings.GetButtonSettings(mouseEvent.Button);
        var buttonEnabled = buttonSettings.IsEnabled;
        var dragFixEnabled = buttonSettings.IsDragFixEnabled;

        // Expiry runs only when the action is not Up, so an Up still sees the pending-release
        // state that the checks below rely on.
        if (dragFixEnabled && mouseEvent.Action != MouseAction.Up)
        {
            _dragProtectionService.ExpirePendingReleaseIfElapsed(state, buttonSettings, mouseEvent.TimestampMilliseconds);
        }

        // If drag fix was switched off while a button was protected, the protection is cleared so
        // stale state cannot divert later events.
        if (!dragFixEnabled && state.IsDragProtected)
        {
            _dragProtectionService.Reset(state);
        }

        // With both features off, the button is only tracked and classified, never blocked.
        if (!buttonEnabled && !dragFixEnabled)
        {
            return HandlePassthrough(mouseEvent, state, settings.WindowsDoubleClickTimeMilliseconds);
        }

        if (mouseEvent.Action == MouseAction.Up)
        {
            // An Up while a press is parked belongs to that blocked press, so it is blocked too
            // and the parked press is dropped; a later ProcessDeferredPress then returns null. The
            // duration is measured from the parked press.
            if (state.HasPendingSyntheticPress && state.PendingSyntheticPressTimestampMilliseconds is { } pendingPressTimestamp)
            {
                state.HasPendingSyntheticPress = false;
                state.PendingSyntheticPressTimestampMilliseconds = null;
                state.PendingSyntheticPressIntervalSinceLastUpMilliseconds = null;
                state.PendingSyntheticPressX = 0;
                state.PendingSyntheticPressY = 0;
                state.PendingFalseClickUpTimestampMilliseconds = null;
                return FilterDecision.Block(
                    mouseEvent,
                    FilterDecisionKind.SuppressedFalseDoubleClickUp,
                    pressDurationMilliseconds: mouseEvent.TimestampMilliseconds - pendingPressTimestamp,
                    activeButton: mouseEvent.Button);
            }

            // An Up for a button that is not down and has nothing pending or suppressed has no
            // press to match, so it is allowed with no duration.
            if (!state.IsDown &&
                !state.HasPendingSyntheticRelease &&
                state.PendingFalseClickUpTimestampMilliseconds is null)
            {
                return FilterDecision.Allow(
                    mouseEvent,
                    FilterDecisionKind.Allowed);
            }

            // Duration is null when the button is not down. With drag fix on and
            // DragActivationDelayMilliseconds at 150, the threshold is 150, so a 180 ms press is a
            // completed hold; with drag fix off it would need 200.
            var pressDurationMilliseconds = GetPressDurationMilliseconds(state, mouseEvent.TimestampMilliseconds);
            var isCompletedHold = IsCompletedHold(buttonSettings, pressDurationMilliseconds);
            // Under drag fix, any of protection, a pending release, a reached movement threshold
            // or a completed hold sends the Up to drag protection instead of the handling below.
            var shouldHandleProtectedButtonUp = dragFixEnabled &&
                (state.IsDragProtected || state.HasPendingSyntheticRelease || state.HasReachedDragMovementThreshold || isCompletedHold);

            if (shouldHandleProtectedButtonUp)
            {
                return _dragProtectionService.HandleProtectedUp(
                    mouseEvent,
                    state,
                    buttonSettings);
            }

            // A remaining false-click marker means the matching press was suppressed, so this Up
            // is blocked and the button's down and drag state are reset. Its duration is measured
            // from the marker's timestamp.
            if (state.PendingFalseClickUpTimestampMilliseconds is { } pendingFalseClickUpTimestampMilliseconds)
            {
                state.PendingFalseClickUpTimestampMilliseconds = null;
                state.IsDown = false;
                state.IsDragProtected = false;
                state.HasReachedDragMovementThreshold = false;
                state.HasPendingSyntheticRelease = false;
                state.PendingReleaseTimestampMilliseconds = null;

                return FilterDecision.Block(
                    mouseEvent,
                    FilterDecisionKind.SuppressedFalseDoubleClickUp,
                    pressDurationMilliseconds: mouseEvent.TimestampMilliseconds - pendingFalseClickUpTimestampMilliseconds);
            }

            // A normal release is recorded together with whether it ended a completed hold.
            _dragProtectionService.TrackAllowedUp(mouseEvent, state, isCompletedHold);

            return FilterDecision.Allow(
                mouseEvent,
                FilterDecisionKind.Allowed,
                pressDurationMilliseconds: pressDurationMilliseconds);
        }

        // Moves and wheel ticks were routed out earlier, so anything other than Down that reaches
        // this point is allowed unchanged.
        if (mouseEvent.Action != MouseAction.Down)
        {
            return FilterDecision.Allow(mouseEvent);
        }

        // Drag protection gets the first chance at a press while protected or while a release is
        // pending; a null result means it declined, and normal classification continues.
        if (dragFixEnabled && (state.IsDragProtected || state.HasPendingSyntheticRelease))
        {
            var handledProtectedDown = _dragProtectionService.HandleProtectedDown(
                mouseEvent,
                state,
                buttonSettings);
            if (handledProtectedDown is not null)
            {
                return handledProtectedDown;
            }
        }

        // The interval is null when no earlier release is known, and every range check below then
        // fails, so a first press is never suppressed.
        var intervalSinceLastUpMilliseconds = ButtonStateTracker.GetIntervalSinceLastUp(state, mouseEvent.TimestampMilliseconds);
        var startMilliseconds = buttonSettings.RangeStartMilliseconds;
        var endMilliseconds = buttonSettings.RangeEndMilliseconds;

        // After a completed hold, a press within the Windows double-click time is let through even
        // if it falls inside the filter range: with a 500 ms double-click time, an interval of 120
        // is allowed here.
        if (ShouldBypassDoubleClickAfterCompletedHold(
            state,
            intervalSinceLastUpMilliseconds,
            settings.WindowsDoubleClickTimeMilliseconds))
        {
            _dragProtectionService.TrackAllowedDown(mouseEvent, state);
            return FilterDecision.Allow(
                mouseEvent,
                FilterDecisionKind.AllowedAfterCompletedHold,
                intervalSinceLastUpMilliseconds: intervalSinceLastUpMilliseconds);
        }

        // Button filtering is off but drag fix is on, so the press is only tracked and labelled,
        // never suppressed.
        if (!buttonEnabled)
        {
            _dragProtectionService.TrackAllowedDown(mouseEvent, state);
            if (intervalSinceLastUpMilliseconds is not null &&
                intervalSinceLastUpMilliseconds <= settings.WindowsDoubleClickTimeMilliseconds)
            {
                return FilterDecision.Allow(
                    mouseEvent,
                    FilterDecisionKind.AllowedAsRealDoubleClick,
                    intervalSinceLastUpMilliseconds: intervalSinceLastUpMilliseconds);
            }

            return FilterDecision.Allow(
                mouseEvent,
                FilterDecisionKind.Allowed,
                intervalSinceLastUpMilliseconds: intervalSinceLastUpMilliseconds);
        }

        // Both bounds are inclusive. With a range of 0 to 80, intervals of 45 and 80 are
        // suppressed and 81 is not. Drag state is reset, and the press is parked with its
        // coordinates and given a false-click marker at the same timestamp, so a following Up is
        // blocked as well.
        if (intervalSinceLastUpMilliseconds is not null &&
            intervalSinceLastUpMilliseconds >= startMilliseconds &&
            intervalSinceLastUpMilliseconds <= endMilliseconds)
        {
            state.IsDown = false;
            state.IsDragProtected = false;
            state.HasReachedDragMovementThreshold = false;
            state.HasPendingSyntheticRelease = false;
            state.PendingReleaseTimestampMilliseconds = null;

            state.HasPendingSyntheticPress = true;
            state.PendingSyntheticPressTimestampMilliseconds = mouseEvent.TimestampMilliseconds;
            state.PendingSyntheticPressIntervalSinceLastUpMilliseconds = intervalSinceLastUpMilliseconds.Value;
            state.PendingSyntheticPressX = mouseEvent.X;
            state.PendingSyntheticPressY = mouseEvent.Y;
            state.PendingFalseClickUpTimestampMilliseconds = mouseEvent.TimestampMilliseconds;

            return FilterDecision.Block(
                mouseEvent,
                FilterDecisionKind.SuppressedAsFalseDoubleClick,
                intervalSinceLastUpMilliseconds: intervalSinceLastUpMilliseconds,
                deferredPress: new DeferredMouseButtonPress(mouseEvent.Button, buttonSettings.PressRestoreThresholdMilliseconds));
        }

        // Outside the range the press is allowed and tracked, and it is labelled a real double
        // click if it falls within the Windows double-click time.
        _dragProtectionService.TrackAllowedDown(mouseEvent, state);
        if (intervalSinceLastUpMilliseconds is not null &&
            intervalSinceLastUpMilliseconds <= settings.WindowsDoubleClickTimeMilliseconds)
        {
            return FilterDecision.Allow(
                mouseEvent,
                FilterDecisionKind.AllowedAsRealDoubleClick,
                intervalSinceLastUpMilliseconds: intervalSinceLastUpMilliseconds);
        }

        return FilterDecision.Allow(
            mouseEvent,
            FilterDecisionKind.Allowed,
            intervalSinceLastUpMilliseconds: intervalSinceLastUpMilliseconds);
    }

    /// <summary>
    /// Intervals are measured from the last allowed tick, not the last tick seen, so a run of
    /// blocked ticks is always compared against the same allowed one.
    /// </summary>
    private FilterDecision EvaluateWheel(MouseInputEvent mouseEvent, WheelFilterSettings settings)
    {
        var direction = GetWheelDirection(mouseEvent.WheelDelta);
        if (direction == WheelDirection.None)
        {
            return FilterDecision.Allow(mouseEvent);
        }

        var tickIntervalMilliseconds = GetIntervalSinceLastAllowedWheelTick(mouseEvent.TimestampMilliseconds);
        // A negative interval means the timestamps went backwards; the state is cleared and the
        // tick is treated as the first one.
        if (tickIntervalMilliseconds is < 0)
        {
            _wheelState.LastAllowedTickTimestampMilliseconds = null;
            _wheelState.LastAllowedDirection = WheelDirection.None;
            tickIntervalMilliseconds = null;
        }

        // Blocks a same-direction tick inside the inclusive range. With a range of 0 to 30, an Up
        // tick at 1020 after an allowed Up at 1000 gives an interval of 20 and is blocked.
        if (settings.IsExtraTickFilterEnabled &&
            tickIntervalMilliseconds is not null &&
            direction == _wheelState.LastAllowedDirection &&
            tickIntervalMilliseconds.Value >= settings.ExtraTickRangeStartMilliseconds &&
            tickIntervalMilliseconds.Value <= settings.ExtraTickRangeEndMilliseconds)
        {
            return FilterDecision.Block(
                mouseEvent,
                FilterDecisionKind.SuppressedAsExtraWheelTick,
                intervalSinceLastUpMilliseconds: tickIntervalMilliseconds);
        }

        // Blocks an opposite-direction tick inside its range, but only once a previous direction
        // is known. The tick interval is reported in the intervalSinceLastUpMilliseconds field.
        if (settings.IsReverseScrollFilterEnabled &&
            tickIntervalMilliseconds is not null &&
            _wheelState.LastAllowedDirection != WheelDirection.None &&
            direction != _wheelState.LastAllowedDirection &&
            tickIntervalMilliseconds.Value >= settings.ReverseScrollRangeStartMilliseconds &&
            tickIntervalMilliseconds.Value <= settings.ReverseScrollRangeEndMilliseconds)
        {
            return FilterDecision.Block(
                mouseEvent,
                FilterDecisionKind.SuppressedAsReverseWheelTick,
                intervalSinceLastUpMilliseconds: tickIntervalMilliseconds);
        }

        // Only allowed ticks reach this point, so blocked ticks never move the reference time or
        // direction.
        _wheelState.LastAllowedTickTimestampMilliseconds = mouseEvent.TimestampMilliseconds;
        _wheelState.LastAllowedDirection = direction;

        return FilterDecision.Allow(
            mouseEvent,
            FilterDecisionKind.Allowed,
            intervalSinceLastUpMilliseconds: tickIntervalMilliseconds);
    }

    /// <summary>
    /// Used when both filtering and drag fix are off for the button: downs and ups are still
    /// tracked, so intervals and durations stay current, but nothing is ever blocked.
    /// </summary>
    private FilterDecision HandlePassthrough(MouseInputEvent mouseEvent, ButtonRuntimeState state, int windowsDoubleClickTimeMilliseconds)
    {
        if (mouseEvent.Action == MouseAction.Down)
        {
            var intervalSinceLastUpMilliseconds = ButtonStateTracker.GetIntervalSinceLastUp(state, mouseEvent.TimestampMilliseconds);
            _dragProtectionService.TrackAllowedDown(mouseEvent, state);
            if (intervalSinceLastUpMilliseconds is not null &&
                intervalSinceLastUpMilliseconds <= windowsDoubleClickTimeMilliseconds)
            {
                return FilterDecision.Allow(
                    mouseEvent,
                    FilterDecisionKind.AllowedAsRealDoubleClick,
                    intervalSinceLastUpMilliseconds: intervalSinceLastUpMilliseconds);
            }

            return FilterDecision.Allow(
                mouseEvent,
                FilterDecisionKind.Allowed,
                intervalSinceLastUpMilliseconds: intervalSinceLastUpMilliseconds);
        }

        if (mouseEvent.Action == MouseAction.Up)
        {
            var pressDurationMilliseconds = GetPressDurationMilliseconds(state, mouseEvent.TimestampMilliseconds);
            _dragProtectionService.TrackAllowedUp(mouseEvent, state, false);
            return FilterDecision.Allow(
                mouseEvent,
                FilterDecisionKind.Allowed,
                pressDurationMilliseconds: pressDurationMilliseconds);
        }

        return FilterDecision.Allow(mouseEvent, FilterDecisionKind.Allowed);
    }

    /// <summary>
    /// Null before the first allowed tick and after a reset caused by timestamps going backwards.
    /// </summary>
    private long? GetIntervalSinceLastAllowedWheelTick(long timestampMilliseconds)
    {
        return _wheelState.LastAllowedTickTimestampMilliseconds.HasValue
            ? timestampMilliseconds - _wheelState.LastAllowedTickTimestampMilliseconds.Value
            : null;
    }

    /// <summary>
    /// Only the sign of the delta matters; its magnitude is ignored, and zero yields None, which is
    /// allowed without touching the wheel state.
    /// </summary>
    private static WheelDirection GetWheelDirection(int delta)
    {
        if (delta > 0)
        {
            return WheelDirection.Up;
        }

        if (delta < 0)
        {
            return WheelDirection.Down;
        }

        return WheelDirection.None;
    }

    /// <summary>
    /// Measured from the initial down and clamped at 0; null when the button is not down.
    /// </summary>
    private static long? GetPressDurationMilliseconds(ButtonRuntimeState state, long timestampMilliseconds)
    {
        return state.IsDown
            ? Math.Max(0, timestampMilliseconds - state.InitialDownTimestampMilliseconds)
            : null;
    }

    private static bool IsCompletedHold(ButtonFilterSettings buttonSettings, long? pressDurationMilliseconds)
    {
        return pressDurationMilliseconds is not null &&
            pressDurationMilliseconds.Value >= GetHoldRecognitionThresholdMilliseconds(buttonSettings);
    }

    /// <summary>
    /// Requires a recorded completed-hold release and an interval from 0 to the Windows
    /// double-click time, both inclusive.
    /// </summary>
    private static bool ShouldBypassDoubleClickAfterCompletedHold(
        ButtonRuntimeState state,
        long? intervalSinceLastUpMilliseconds,
        int windowsDoubleClickTimeMilliseconds)
    {
        if (state.LastCompletedHoldUpTimestampMilliseconds is null || intervalSinceLastUpMilliseconds is null)
        {
            return false;
        }

        return intervalSinceLastUpMilliseconds.Value >= 0 &&
            intervalSinceLastUpMilliseconds.Value <= windowsDoubleClickTimeMilliseconds;
    }

    /// <summary>
    /// With drag fix on and a delay of 350, the threshold stays at 200; with a delay of 120 it
    /// drops to 120.
    /// </summary>
    private static int GetHoldRecognitionThresholdMilliseconds(ButtonFilterSettings buttonSettings)
    {
        if (!buttonSettings.IsDragFixEnabled)
        {
            return HoldRecognitionMilliseconds;
        }

        return Math.Min(HoldRecognitionMilliseconds, buttonSettings.DragActivationDelayMilliseconds);
    }

    /// <summary>
    /// Reference point for the wheel filters: the time and direction of the last tick that was
    /// allowed.
    /// </summary>
    private sealed class WheelRuntimeState
    {
        public long? LastAllowedTickTimestampMilliseconds { get; set; }

        public WheelDirection LastAllowedDirection { get; set; } = WheelDirection.None;
    }
}
