/*
 * Turns filter decisions, passed one at a time to Register, into running counters that GetSnapshot
 * reads and Reset clears, all under one shared lock. Register first counts the event and handles
 * the allowed and real-double kinds. It then runs two per-button trackers. One pairs a
 * false-double suppression with its later suppressed release. The other times a hold from an
 * unblocked press to its completing release against a 200 ms threshold. Per-button state exists
 * only for Left, Right and Middle, so both trackers ignore decisions for any other button.
 */
using System.Collections.Generic;
using TordaTix.Abstractions.Contracts;
using TordaTix.Abstractions.Models;

namespace TordaTix.Core.Analytics;

public sealed class ClickAnalyticsService : IClickAnalyticsService
{
    /// <summary>
    /// A completed hold whose release comes at least this many ms after its press counts as a drag,
    /// but only while drag fix is enabled for that button.
    /// </summary>
    private const int HoldRecognitionMilliseconds = 200;

    private readonly IAppSettingsService _settingsService;
    private readonly object _sync = new();
    /// <summary>
    /// Keys are fixed here and never added later, so a button missing from this map is skipped by
    /// TrackHoldMetrics.
    /// </summary>
    private readonly Dictionary<MouseButton, HoldState> _holdStates = new()
    {
        [MouseButton.Left] = new HoldState(),
        [MouseButton.Right] = new HoldState(),
        [MouseButton.Middle] = new HoldState()
    };

    /// <summary>
    /// Per button, records whether a SuppressedAsFalseDoubleClick is still waiting for its
    /// suppressed release.
    /// </summary>
    private readonly Dictionary<MouseButton, FalseDoubleState> _falseDoubleStates = new()
    {
        [MouseButton.Left] = new FalseDoubleState(),
        [MouseButton.Right] = new FalseDoubleState(),
        [MouseButton.Middle] = new FalseDoubleState()
    };

    private int _totalProcessedEvents;
    /// <summary>
    /// Raised in three places: Allowed or AllowedAfterCompletedHold presses, every
    /// AllowedAsRealDoubleClick, and every ReturnedAfterFalseDoubleClick in
    /// TrackFalseDoubleMetrics.
    /// </summary>
    private int _allowedClickCount;
    private int _filteredFalseDoubleClickCount;
    private int _realDoubleClickCount;
    private int _correctedDragCount;
    private int _totalDragCount;

    public ClickAnalyticsService(IAppSettingsService settingsService)
    {
        _settingsService = settingsService;
    }

    public void Register(FilterDecision decision)
    {
        // The lock keeps the counters and per-button states consistent with one another, so
        // GetSnapshot never sees a half-applied decision.
        lock (_sync)
        {
            _totalProcessedEvents++;

            switch (decision.Kind)
            {
                case FilterDecisionKind.Allowed:
                case FilterDecisionKind.AllowedAfterCompletedHold:
                    // Only the press is counted, so an allowed press and its allowed release add
                    // one click, not two.
                    if (decision.Event.Action == MouseAction.Down)
                    {
                        _allowedClickCount++;
                    }

                    break;

                // Counted on every AllowedAsRealDoubleClick decision, with no check on press or release.
                case FilterDecisionKind.AllowedAsRealDoubleClick:
                    _allowedClickCount++;
                    _realDoubleClickCount++;
                    break;
            }

            // Runs after the Kind switch, because ReturnedAfterFalseDoubleClick also increments
            // _allowedClickCount there.
            TrackFalseDoubleMetrics(decision);
            TrackHoldMetrics(decision);
        }
    }

    public ClickAnalyticsSnapshot GetSnapshot()
    {
        lock (_sync)
        {
            return new ClickAnalyticsSnapshot(
                TotalProcessedEvents: _totalProcessedEvents,
                AllowedClickCount: _allowedClickCount,
                FilteredFalseDoubleClickCount: _filteredFalseDoubleClickCount,
                RealDoubleClickCount: _realDoubleClickCount,
                CorrectedDragCount: _correctedDragCount,
                TotalDragCount: _totalDragCount);
        }
    }

    public void Reset()
    {
        lock (_sync)
        {
            _totalProcessedEvents = 0;
            _allowedClickCount = 0;
            _filteredFalseDoubleClickCount = 0;
            _realDoubleClickCount = 0;
            _correctedDragCount = 0;
            _totalDragCount = 0;

            foreach (var holdState in _holdStates.Values)
            {
                holdState.Reset();
            }

            foreach (var falseDoubleState in _falseDoubleStates.Values)
            {
                falseDoubleState.Reset();
            }
        }
    }

    /// <summary>
    /// Example: a suppressed false-double press followed by a suppressed false-double release adds
    /// one filtered click. A suppressed press followed by ReturnedAfterFalseDoubleClick adds one
    /// allowed click and no filtered click. Any other press or release clears the pending mark.
    /// </summary>
    private void TrackFalseDoubleMetrics(FilterDecision decision)
    {
        var button = decision.Event.Button;
        if (!_falseDoubleStates.TryGetValue(button, out var state))
        {
            return;
        }

        if (decision.Kind == FilterDecisionKind.SuppressedAsFalseDoubleClick)
        {
            state.IsPending = true;
            return;
        }

        if (decision.Kind == FilterDecisionKind.ReturnedAfterFalseDoubleClick)
        {
            state.IsPending = false;
            _allowedClickCount++;
            return;
        }

        // Execution continues after this count, so the release also clears the pending mark below.
        if (decision.Kind == FilterDecisionKind.SuppressedFalseDoubleClickUp && state.IsPending)
        {
            _filteredFalseDoubleClickCount++;
        }

        if (decision.Event.Action is MouseAction.Up or MouseAction.Down)
        {
            state.IsPending = false;
        }
    }

    /// <summary>
    /// A hold starts on an unblocked press that is not AllowedAfterCompletedHold. While it is
    /// active, a drag-protection suppression that carries an interval adds a corrected drag and
    /// leaves the hold open. ReleasedDragProtection or an unblocked release ends the hold.
    /// </summary>
    private void TrackHoldMetrics(FilterDecision decision)
    {
        var button = decision.Event.Button;
        if (button == MouseButton.None || !_holdStates.TryGetValue(button, out var holdState))
        {
            return;
        }

        // A new unblocked press restarts an active hold, replacing its start time.
        if (decision.Event.Action == MouseAction.Down &&
            decision.ShouldBlock == false &&
            decision.Kind != FilterDecisionKind.AllowedAfterCompletedHold)
        {
            holdState.IsActive = true;
            holdState.StartedAtMilliseconds = decision.Event.TimestampMilliseconds;
            return;
        }

        // Without an active hold, the release and suppression cases below are ignored.
        if (!holdState.IsActive)
        {
            return;
        }

        if (decision.Kind == FilterDecisionKind.SuppressedDuringDragProtection &&
            decision.IntervalSinceLastUpMilliseconds is not null)
        {
            _correctedDragCount++;
            return;
        }

        var completesHold =
            decision.Kind == FilterDecisionKind.ReleasedDragProtection ||
            (decision.Event.Action == MouseAction.Up && decision.ShouldBlock == false);

        if (!completesHold)
        {
            return;
        }

        RegisterCompletedHold(button, holdState, decision.Event.TimestampMilliseconds);
        // Clearing the state makes later events wait for a fresh press before any further hold is
        // timed.
        holdState.Reset();
    }

    /// <summary>
    /// Settings are read when the hold completes. Example: press at 1000 and release at 1250 gives
    /// 250 ≥ 200, so a drag is counted. A release at 1150 gives 150 and counts nothing.
    /// </summary>
    private void RegisterCompletedHold(MouseButton button, HoldState holdState, long releasedAtMilliseconds)
    {
        var settings = _settingsService.GetCurrent().GetButtonSettings(button);
        if (!settings.IsDragFixEnabled)
        {
            return;
        }

        if (releasedAtMilliseconds - holdState.StartedAtMilliseconds >= HoldRecognitionMilliseconds)
        {
            _totalDragCount++;
        }
    }

    /// <summary>
    /// StartedAtMilliseconds is meaningful only while IsActive is true.
    /// </summary>
    private sealed class HoldState
    {
        public bool IsActive { get; set; }

        public long StartedAtMilliseconds { get; set; }

        public void Reset()
        {
            IsActive = false;
            StartedAtMilliseconds = 0;
        }
    }

    private sealed class FalseDoubleState
    {
        public bool IsPending { get; set; }

        public void Reset()
        {
            IsPending = false;
        }
    }
}
