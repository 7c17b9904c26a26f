/*
 * Runs one calibration session at a time for a chosen button, collecting press intervals from
 * filter decisions until a target count is reached. StartSession discards earlier samples and
 * opens the session. Register adds samples, StopSession ends it early, and GetState returns the
 * latest state. Each added sample, and each stop of an active session, rebuilds the state through
 * BuildState. BuildState asks ThresholdRecommendationService to evaluate all captured intervals
 * under the current settings. Every public method takes the same lock.
 */
using System.Collections.Generic;
using TordaTix.Abstractions.Contracts;
using TordaTix.Abstractions.Models;

namespace TordaTix.Core.Calibration;

public sealed class CalibrationSessionService : ICalibrationSessionService
{
    private readonly IAppSettingsService _settingsService;
    private readonly ThresholdRecommendationService _recommendationService;
    private readonly object _sync = new();
    /// <summary>
    /// Captured intervals in milliseconds, in arrival order. Both add paths require a value above
    /// zero.
    /// </summary>
    private readonly List<long> _capturedIntervals = [];
    private long? _pendingFalseDoubleIntervalMilliseconds;
    /// <summary>
    /// Starts inactive with button None, so Register ignores every decision until StartSession is
    /// called.
    /// </summary>
    private CalibrationSessionState _state = new(
        IsActive: false,
        IsCompleted: false,
        Button: MouseButton.None,
        TargetSampleCount: 0,
        CapturedSampleCount: 0,
        SuspectedBounceSampleCount: 0,
        RealDoubleClickSampleCount: 0,
        Recommendation: null);

    public CalibrationSessionService(
        IAppSettingsService settingsService,
        ThresholdRecommendationService recommendationService)
    {
        _settingsService = settingsService;
        _recommendationService = recommendationService;
    }

    public CalibrationSessionState StartSession(MouseButton button, int? targetSampleCount = null)
    {
        lock (_sync)
        {
            var calibration = _settingsService.GetCurrent().Calibration;
            // An explicit count overrides the configured one. Because completion is checked only
            // after a sample is added, a target of zero or less ends the session at its first
            // sample.
            var effectiveTargetSampleCount = targetSampleCount ?? calibration.TargetSampleCount;
            _capturedIntervals.Clear();
            _pendingFalseDoubleIntervalMilliseconds = null;
            _state = new CalibrationSessionState(
                IsActive: true,
                IsCompleted: false,
                Button: button,
                TargetSampleCount: effectiveTargetSampleCount,
                CapturedSampleCount: 0,
                SuspectedBounceSampleCount: 0,
                RealDoubleClickSampleCount: 0,
                Recommendation: null);

            return _state;
        }
    }

    public CalibrationSessionState StopSession()
    {
        lock (_sync)
        {
            // Stopping before a start, or stopping twice, returns the stored state without
            // recomputing it.
            if (!_state.IsActive)
            {
                return _state;
            }

            // A session stopped with no samples is reported as not completed.
            _state = BuildState(isActive: false, isCompleted: _capturedIntervals.Count > 0);
            return _state;
        }
    }

    public CalibrationSessionState GetState()
    {
        lock (_sync)
        {
            return _state;
        }
    }

    public void Register(FilterDecision decision)
    {
        lock (_sync)
        {
            if (!_state.IsActive)
            {
                return;
            }

            if (decision.Event.Button == _state.Button)
            {
                // Keeps the interval instead of sampling it now. It is only recorded if a
                // SuppressedFalseDoubleClickUp on the same button follows.
                if (decision.Kind == FilterDecisionKind.SuppressedAsFalseDoubleClick &&
                    decision.IntervalSinceLastUpMilliseconds is > 0 and var falseIntervalMilliseconds)
                {
                    _pendingFalseDoubleIntervalMilliseconds = falseIntervalMilliseconds;
                    return;
                }

                // This drops the held interval, so a false double that was later returned yields
                // no sample.
                if (decision.Kind == FilterDecisionKind.ReturnedAfterFalseDoubleClick)
                {
                    _pendingFalseDoubleIntervalMilliseconds = null;
                    return;
                }

                if (decision.Kind == FilterDecisionKind.SuppressedFalseDoubleClickUp &&
                    _pendingFalseDoubleIntervalMilliseconds is { } candidateInterval)
                {
                    _capturedIntervals.Add(candidateInterval);
                    _pendingFalseDoubleIntervalMilliseconds = null;
                    var completed = _capturedIntervals.Count >= _state.TargetSampleCount;
                    _state = BuildState(isActive: !completed, isCompleted: completed);
                    return;
                }

                // Any other press or release of this button discards the held interval. Only a
                // suppression followed directly by its suppressed release produces a sample.
                if (decision.Event.Action is MouseAction.Down or MouseAction.Up)
                {
                    _pendingFalseDoubleIntervalMilliseconds = null;
                }
            }

            // Decisions for other buttons also reach this point and are rejected by the button
            // check. Samples come only from presses with a positive interval, and never from
            // drag-protection suppressions, presses allowed after a hold, or returns after a false
            // double.
            if (decision.Event.Action != MouseAction.Down ||
                decision.Event.Button != _state.Button ||
                decision.Kind is FilterDecisionKind.SuppressedDuringDragProtection or
                    FilterDecisionKind.AllowedAfterCompletedHold or
                    FilterDecisionKind.ReturnedAfterFalseDoubleClick ||
                decision.IntervalSinceLastUpMilliseconds is null or <= 0)
            {
                return;
            }

            _capturedIntervals.Add(decision.IntervalSinceLastUpMilliseconds.Value);

            // Reaching the target makes the session inactive, so later Register calls return
            // early.
            var completedAfterInterval = _capturedIntervals.Count >= _state.TargetSampleCount;
            _state = BuildState(isActive: !completedAfterInterval, isCompleted: completedAfterInterval);
        }
    }

    /// <summary>
    /// BuildState reads Button and TargetSampleCount from the current _state, so it must run before
    /// _state is replaced. Example: 20 samples with 12 reported as suspected bounces gives 8 real
    /// double-click samples. The subtraction is floored at zero.
    /// </summary>
    private CalibrationSessionState BuildState(bool isActive, bool isCompleted)
    {
        var settings = _settingsService.GetCurrent();
        var recommendation = _capturedIntervals.Count == 0
            ? null
            : _recommendationService.Calculate(
                _state.Button,
                _capturedIntervals,
                settings.GetButtonSettings(_state.Button),
                settings.Calibration);

        var suspectedBounceSampleCount = recommendation?.SuspectedBounceSampleCount ?? 0;
        var qualifiedSampleCount = _capturedIntervals.Count - suspectedBounceSampleCount;

        return new CalibrationSessionState(
            IsActive: isActive,
            IsCompleted: isCompleted,
            Button: _state.Button,
            TargetSampleCount: _state.TargetSampleCount,
            CapturedSampleCount: _capturedIntervals.Count,
            SuspectedBounceSampleCount: suspectedBounceSampleCount,
            RealDoubleClickSampleCount: qualifiedSampleCount < 0 ? 0 : qualifiedSampleCount,
            Recommendation: recommendation);
    }
}
