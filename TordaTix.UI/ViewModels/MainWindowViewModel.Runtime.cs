using System.Collections.ObjectModel;
using TordaTix.Abstractions.Models;
using TordaTix.Core.Calibration;

namespace TordaTix.UI.ViewModels;

public partial class MainWindowViewModel
{
    /// <summary>
    /// Every name computed from the analytics counters.
    /// </summary>
    private static readonly string[] AnalyticsPropertyNames =
    [
        nameof(FilteredClicksValue), nameof(DragSuppressedValue), nameof(ExtraWheelTicksValue),
        nameof(ReverseWheelScrollsValue), nameof(CanResetAnalyticsMetrics), nameof(SummaryLineOne),
        nameof(SummaryLineTwo), nameof(SummaryLineThree), nameof(SelectedLogSummaryText),
        nameof(IsSelectedLogSummaryVisible)
    ];

    private static readonly string[] LogTabPropertyNames =
    [
        nameof(IsRepairLogTabSelected), nameof(IsButtonLogTabSelected), nameof(IsWheelLogTabSelected),
        nameof(HasRepairEntries), nameof(HasButtonEntries), nameof(HasWheelEntries), nameof(IsRepairLogEmpty),
        nameof(IsButtonLogEmpty), nameof(IsWheelLogEmpty), nameof(CanCopySelectedLogTab),
        nameof(CanResetSelectedLogTab), nameof(SelectedLogSummaryText), nameof(IsSelectedLogSummaryVisible)
    ];

    /// <summary>
    /// The wheel log entries up to this time are already counted in the wheel counters.
    /// </summary>
    private DateTimeOffset _lastCountedWheelEntryAt = DateTimeOffset.MinValue;
    private WheelCalibrationState? _wheelReverseCalibrationState;

    /// <summary>
    /// The timer's work: counters, logs, automatic calibration and diagnostics from the services.
    /// </summary>
    private void RefreshRuntimeState()
    {
        if (_clickAnalyticsService is not null)
        {
            var analytics = _clickAnalyticsService.GetSnapshot();
            TotalClicksCount = analytics.AllowedClickCount + analytics.FilteredFalseDoubleClickCount;
            FilteredClicksCount = analytics.FilteredFalseDoubleClickCount;
            RealDoubleClicksCount = analytics.RealDoubleClickCount;
            DragSuppressedCount = analytics.CorrectedDragCount;
            TotalDragCount = analytics.TotalDragCount;
        }

        if (_clickLogService is not null)
        {
            CountSuppressedWheelTicks(_clickLogService.GetWheelSnapshot());
            RebuildLogEntries();
            StepAutomaticCalibrations();
        }

        // Diagnostics are followed while their tab is open; opening the tab reloads them.
        if (IsDiagnosticsTabSelected)
        {
            RefreshDiagnosticsState();
        }

        RefreshAnalyticsDerivedState();
    }

    /// <summary>
    /// The analytics snapshot has no wheel counts, so they are added up from the wheel log as its
    /// entries arrive. Clearing the log or resetting the counters does not count old entries again.
    /// </summary>
    private void CountSuppressedWheelTicks(IReadOnlyList<ClickLogEntry> wheelEntries)
    {
        foreach (var entry in wheelEntries.Where(entry => entry.RecordedAt > _lastCountedWheelEntryAt))
        {
            if (entry.DecisionKind == FilterDecisionKind.SuppressedAsExtraWheelTick)
            {
                SuppressedExtraWheelTicksCount++;
            }
            else if (entry.DecisionKind == FilterDecisionKind.SuppressedAsReverseWheelTick)
            {
                SuppressedReverseWheelTicksCount++;
            }

            _lastCountedWheelEntryAt = entry.RecordedAt;
        }
    }

    private void RefreshAnalyticsDerivedState()
    {
        foreach (var name in AnalyticsPropertyNames)
        {
            OnPropertyChanged(name);
        }
    }

    private void ResetAnalyticsState()
    {
        _clickAnalyticsService?.Reset();
        TotalClicksCount = 0;
        FilteredClicksCount = 0;
        RealDoubleClicksCount = 0;
        DragSuppressedCount = 0;
        TotalDragCount = 0;
        SuppressedExtraWheelTicksCount = 0;
        SuppressedReverseWheelTicksCount = 0;
        RefreshAnalyticsDerivedState();
    }

    /// <summary>
    /// Filtered clicks with their share of all clicks, e.g. "6 (20%)".
    /// </summary>
    private string BuildFilteredClicksValue()
    {
        var percent = TotalClicksCount > 0 ? FilteredClicksCount * 100d / TotalClicksCount : 0d;
        return $"{FilteredClicksCount.ToString(UiCulture)} ({FormatUiPercentage(percent)}%)";
    }

    /// <summary>
    /// Corrected drags of all drags, e.g. "1/4".
    /// </summary>
    private string BuildDragSuppressedValue() =>
        $"{DragSuppressedCount.ToString(UiCulture)}/{TotalDragCount.ToString(UiCulture)}";

    private string BuildSummaryLineOne() => $"{TotalClicksLabel}: {TotalClicksCount.ToString(UiCulture)}";

    private string BuildSummaryLineTwo() => $"{FilteredClicksLabel}: {FilteredClicksValue}";

    private string BuildSummaryLineThree() => $"{DragSuppressedLabel}: {DragSuppressedValue}";

    /// <summary>
    /// The text the copy command puts on the clipboard.
    /// </summary>
    private string BuildAnalyticsMetricsText() => string.Join(
        Environment.NewLine,
        SummaryLineOne,
        SummaryLineTwo,
        SummaryLineThree,
        $"{ExtraWheelTicksLabel}: {ExtraWheelTicksValue}",
        $"{ReverseWheelScrollsLabel}: {ReverseWheelScrollsValue}");

    /// <summary>
    /// One line per filter that is on, read from the applied settings.
    /// </summary>
    private IReadOnlyList<string> BuildActiveSettingLines()
    {
        var milliseconds = Text("MillisecondsCompact");
        var lines = new List<string>();
        foreach (var (button, state) in _buttonStates)
        {
            var applied = state.Applied;
            if (applied.IsEnabled)
            {
                lines.Add($"{GetButtonLongDisplayName(button)}: {Text("DoubleClickSectionTitle")} {applied.RangeStartMilliseconds}-{applied.RangeEndMilliseconds}{milliseconds}");
            }

            if (applied.IsDragFixEnabled)
            {
                lines.Add($"{GetButtonLongDisplayName(button)}: {Text("DragFixHeader")} {applied.DragReleaseTimeoutMilliseconds}{milliseconds}");
            }
        }

        var wheel = _wheelState.Applied;
        if (wheel.IsExtraTickFilterEnabled)
        {
            lines.Add($"{Text("WheelExtraTickSectionTitle")} {wheel.ExtraTickRangeStartMilliseconds}-{wheel.ExtraTickRangeEndMilliseconds}{milliseconds}");
        }

        if (wheel.IsReverseScrollFilterEnabled)
        {
            lines.Add($"{Text("WheelReverseSectionTitle")} {wheel.ReverseScrollRangeStartMilliseconds}-{wheel.ReverseScrollRangeEndMilliseconds}{milliseconds}");
        }

        return lines;
    }

    private string BuildSelectedLogSummaryText() => _selectedLogTab switch
    {
        LogTab.Repairs => $"{FilteredClicksLabel}: {FilteredClicksValue} · {DragSuppressedLabel}: {DragSuppressedValue}",
        LogTab.Buttons => $"{TotalClicksLabel}: {TotalClicksCount.ToString(UiCulture)}",
        LogTab.Wheel => $"{ExtraWheelTicksLabel}: {ExtraWheelTicksValue} · {ReverseWheelScrollsLabel}: {ReverseWheelScrollsValue}",
        _ => string.Empty
    };

    private void SetAnalyticsPanelTab(AnalyticsPanelTab tab)
    {
        _selectedAnalyticsPanelTab = tab;
        OnPropertyChanged(nameof(IsInfoTabSelected));
        OnPropertyChanged(nameof(IsLogsTabSelected));
        OnPropertyChanged(nameof(IsDiagnosticsTabSelected));
        OnPropertyChanged(nameof(IsLogSubtabsVisible));
        OnPropertyChanged(nameof(IsLogActionsToolbarVisible));
        OnPropertyChanged(nameof(IsSelectedLogSummaryVisible));
        OnPropertyChanged(nameof(IsDiagnosticsOverviewVisible));
        OnPropertyChanged(nameof(IsDiagnosticsDetailVisible));
        OnPropertyChanged(nameof(IsDiagnosticsClearActionVisible));
    }

    private void SetLogTab(LogTab tab)
    {
        _selectedLogTab = tab;
        RefreshLogTabDerivedState();
    }

    private void RefreshLogTabDerivedState()
    {
        foreach (var name in LogTabPropertyNames)
        {
            OnPropertyChanged(name);
        }
    }

    /// <summary>
    /// Projects the service's logs into the rows, newest first. Nothing is rebuilt while the logs
    /// hold what was last rendered.
    /// </summary>
    private void RebuildLogEntries()
    {
        if (_clickLogService is null)
        {
            return;
        }

        var repairs = _clickLogService.GetRepairSnapshot();
        var buttons = _clickLogService.GetButtonSnapshot();
        var holds = _clickLogService.GetHoldSnapshot();
        var wheel = _clickLogService.GetWheelSnapshot();
        var snapshot = repairs.Concat(buttons).Concat(holds).Concat(wheel).ToArray();
        if (snapshot.SequenceEqual(_lastRenderedLogSnapshot))
        {
            return;
        }

        _lastRenderedLogSnapshot = snapshot;
        FillLogEntries(RepairEntries, repairs);
        FillLogEntries(ButtonEntries, buttons);
        FillLogEntries(HoldEntries, holds);
        FillLogEntries(WheelEntries, wheel);
        RefreshLogTabDerivedState();
    }

    private void FillLogEntries(ObservableCollection<LogEntryItemViewModel> target, IReadOnlyList<ClickLogEntry> entries)
    {
        target.Clear();
        foreach (var row in ProjectLogEntries(entries).AsEnumerable().Reverse())
        {
            target.Add(CreateLogEntryItem(row));
        }
    }

    /// <summary>
    /// Builds one row per entry, then revises them in arrival order: a release shows how long the
    /// button was down, and a held-back press that was given back late is no longer marked, since
    /// it reached the system after all.
    /// </summary>
    private static List<ProjectedButtonLogEntry> ProjectLogEntries(IReadOnlyList<ClickLogEntry> entries)
    {
        var rows = entries
            .Select(entry => new ProjectedButtonLogEntry(
                entry,
                GetLogActionText(entry.Event),
                entry.DisplayIntervalMilliseconds,
                GetLogReasonKey(entry.DecisionKind),
                entry.WasBlocked ||
                entry.DecisionKind is FilterDecisionKind.ReturnedAfterFalseDoubleClick or FilterDecisionKind.ReleasedDragProtection))
            .ToList();

        var lastDownAt = new Dictionary<MouseButton, long>();
        var heldBackPresses = new Dictionary<MouseButton, ProjectedButtonLogEntry>();
        foreach (var row in rows)
        {
            var mouseEvent = row.SourceEntry.Event;
            if (mouseEvent.Action == MouseAction.Down)
            {
                lastDownAt[mouseEvent.Button] = mouseEvent.TimestampMilliseconds;
                if (row.SourceEntry.DecisionKind == FilterDecisionKind.SuppressedAsFalseDoubleClick)
                {
                    heldBackPresses[mouseEvent.Button] = row;
                }
                else if (row.SourceEntry.DecisionKind == FilterDecisionKind.ReturnedAfterFalseDoubleClick &&
                         heldBackPresses.Remove(mouseEvent.Button, out var heldBackPress))
                {
                    heldBackPress.IsHighlighted = false;
                }
            }
            else if (mouseEvent.Action == MouseAction.Up &&
                     row.IntervalMilliseconds is null &&
                     lastDownAt.TryGetValue(mouseEvent.Button, out var downAt) &&
                     mouseEvent.TimestampMilliseconds >= downAt)
            {
                row.IntervalMilliseconds = mouseEvent.TimestampMilliseconds - downAt;
            }
        }

        return rows;
    }

    private static string GetLogActionText(MouseInputEvent mouseEvent) => mouseEvent.Action switch
    {
        MouseAction.Down => "↓",
        MouseAction.Up => "↑",
        MouseAction.Wheel => mouseEvent.WheelDelta > 0 ? "▲" : "▼",
        _ => string.Empty
    };

    /// <summary>
    /// Plain passes carry no reason; every other decision is named by the text "LogReason" plus
    /// its kind.
    /// </summary>
    private static string? GetLogReasonKey(FilterDecisionKind kind) =>
        kind is FilterDecisionKind.Ignored or FilterDecisionKind.Allowed or FilterDecisionKind.AllowedAsRealDoubleClick or
            FilterDecisionKind.AllowedAfterCompletedHold or FilterDecisionKind.EnteredDragProtection
            ? null
            : "LogReason" + kind;

    private LogEntryItemViewModel CreateLogEntryItem(ProjectedButtonLogEntry row)
    {
        var mouseEvent = row.SourceEntry.Event;
        return new LogEntryItemViewModel(
            row.SourceEntry.RecordedAt.ToLocalTime().ToString("HH:mm:ss.fff", UiCulture),
            GetButtonShortDisplayName(mouseEvent.Action == MouseAction.Wheel ? MouseButton.Wheel : mouseEvent.Button),
            row.Action,
            row.IntervalMilliseconds is { } interval ? $"{interval.ToString(UiCulture)}{Text("MillisecondsCompact")}" : string.Empty,
            row.ReasonKey is null ? string.Empty : Text(row.ReasonKey),
            row.IsHighlighted);
    }

    private string BuildSelectedLogText()
    {
        var entries = _selectedLogTab switch
        {
            LogTab.Repairs => RepairEntries,
            LogTab.Buttons => ButtonEntries,
            _ => WheelEntries
        };
        return string.Join(Environment.NewLine, entries.Select(entry => entry.Text));
    }

    /// <summary>
    /// A short sample log for the design-time view: a bounce held back and dropped, and an extra
    /// wheel tick. The public constructor's first refresh replaces it.
    /// </summary>
    private void LoadDesignLogEntries()
    {
        var recordedAt = DateTimeOffset.Now;
        ClickLogEntry Entry(long sequence, long timestamp, MouseAction action, MouseButton button, FilterDecisionKind kind, long? interval, int delta = 0) =>
            new(sequence, recordedAt.AddMilliseconds(timestamp), new MouseInputEvent(timestamp, action, button, 0, 0, delta), kind,
                kind is not FilterDecisionKind.Allowed, interval, interval, true, 300);

        ClickLogEntry[] buttons =
        [
            Entry(1, 0, MouseAction.Down, MouseButton.Left, FilterDecisionKind.Allowed, null),
            Entry(2, 90, MouseAction.Up, MouseButton.Left, FilterDecisionKind.Allowed, null),
            Entry(3, 112, MouseAction.Down, MouseButton.Left, FilterDecisionKind.SuppressedAsFalseDoubleClick, 22),
            Entry(4, 131, MouseAction.Up, MouseButton.Left, FilterDecisionKind.SuppressedFalseDoubleClickUp, null)
        ];
        ClickLogEntry[] wheel =
        [
            Entry(1, 400, MouseAction.Wheel, MouseButton.None, FilterDecisionKind.Allowed, null, 120),
            Entry(2, 408, MouseAction.Wheel, MouseButton.None, FilterDecisionKind.SuppressedAsExtraWheelTick, 8, 120)
        ];
        var repairs = buttons.Concat(wheel).Where(entry => entry.WasBlocked).ToArray();

        FillLogEntries(RepairEntries, repairs);
        FillLogEntries(ButtonEntries, buttons);
        HoldEntries.Clear();
        FillLogEntries(WheelEntries, wheel);
        // Remembered as rendered, so the first real refresh sees a change even with empty logs.
        _lastRenderedLogSnapshot = repairs.Concat(buttons).Concat(wheel).ToArray();
        RefreshLogTabDerivedState();
    }

    /// <summary>
    /// Restarts the automatic runs from a settings set: each filter in automatic mode gets a fresh
    /// run, the others none. Null stands for the settings the service holds now.
    /// </summary>
    private void RestoreAutomaticCalibrations(AppSettings? settings)
    {
        settings ??= _settingsService?.GetCurrent();
        if (settings is null)
        {
            return;
        }

        foreach (var button in _buttonStates.Keys)
        {
            var buttonSettings = settings.GetButtonSettings(button);
            StopDoubleClickCalibration(button, false);
            StopDragCalibration(button, false);
            if (buttonSettings.IsEnabled && buttonSettings.IsAutomaticMode)
            {
                StartDoubleClickCalibration(button, buttonSettings);
            }

            if (buttonSettings.IsDragFixEnabled && buttonSettings.IsDragAutomaticMode)
            {
                StartDragCalibration(button, buttonSettings);
            }
        }

        StopWheelExtraTickCalibration(false);
        StopWheelReverseCalibration(false);
        if (settings.Wheel.IsReverseScrollFilterEnabled && settings.Wheel.IsReverseScrollFilterAutomaticMode)
        {
            StartWheelReverseCalibration(settings.Wheel);
        }
    }

    /// <summary>
    /// A run starts only with access to automatic calibration; without it the saved thresholds
    /// stay as they are.
    /// </summary>
    private void StartDoubleClickCalibration(MouseButton button, ButtonFilterSettings settings)
    {
        if (HasAutoCalibrationAccess && _calibrationSessionService is not null)
        {
            _doubleClickCalibrationStates[button] = new DoubleClickCalibrationState(settings.RangeEndMilliseconds);
        }
    }

    private void StartDragCalibration(MouseButton button, ButtonFilterSettings settings)
    {
        if (HasAutoCalibrationAccess)
        {
            _dragCalibrationStates[button] = new DragCalibrationState(DateTimeOffset.UtcNow, 0, settings.DragReleaseTimeoutMilliseconds, null, null);
        }
    }

    private void StartWheelReverseCalibration(WheelFilterSettings settings)
    {
        if (HasAutoCalibrationAccess)
        {
            _wheelReverseCalibrationState = new WheelCalibrationState(DateTimeOffset.UtcNow, 0, settings.ReverseScrollRangeEndMilliseconds, null);
        }
    }

    /// <summary>
    /// Ends a button's double-click run. With applyProgress its session's recommendation so far is
    /// applied; without it the samples are dropped.
    /// </summary>
    private void StopDoubleClickCalibration(MouseButton button, bool applyProgress)
    {
        if (!_doubleClickCalibrationStates.Remove(button, out var state) || _calibrationSessionService is null)
        {
            return;
        }

        var session = _calibrationSessionService.GetState();
        if (!session.IsActive || session.Button != button)
        {
            return;
        }

        session = _calibrationSessionService.StopSession();
        if (applyProgress)
        {
            ApplyDoubleClickRecommendation(button, state, session);
        }
    }

    /// <summary>
    /// Ends a button's drag run. Its raises are saved as they happen, so there is no progress left
    /// to apply.
    /// </summary>
    private void StopDragCalibration(MouseButton button, bool applyProgress)
    {
        _dragCalibrationStates.Remove(button);
    }

    /// <summary>
    /// The extra-tick filter's automatic mode holds the fixed threshold from the timing options, so
    /// it keeps no run; there is nothing to stop or apply.
    /// </summary>
    private void StopWheelExtraTickCalibration(bool applyProgress)
    {
    }

    private void StopWheelReverseCalibration(bool applyProgress)
    {
        _wheelReverseCalibrationState = null;
    }

    /// <summary>
    /// After Apply: an automatic filter whose mode or threshold changed starts a fresh run, and a
    /// filter that left automatic mode ends its run.
    /// </summary>
    private void SynchronizeDoubleClickCalibration(MouseButton button, ButtonFilterSettings previous, ButtonFilterSettings next)
    {
        if (!next.IsAutomaticMode)
        {
            StopDoubleClickCalibration(button, false);
        }
        else if (!previous.IsAutomaticMode ||
                 previous.RangeEndMilliseconds != next.RangeEndMilliseconds ||
                 !_doubleClickCalibrationStates.ContainsKey(button))
        {
            StartDoubleClickCalibration(button, GetAppliedSettings(button));
        }
    }

    private void SynchronizeDragCalibration(MouseButton button, ButtonFilterSettings previous, ButtonFilterSettings next)
    {
        if (!next.IsDragAutomaticMode)
        {
            StopDragCalibration(button, false);
        }
        else if (!previous.IsDragAutomaticMode ||
                 previous.DragReleaseTimeoutMilliseconds != next.DragReleaseTimeoutMilliseconds ||
                 !_dragCalibrationStates.ContainsKey(button))
        {
            StartDragCalibration(button, GetAppliedSettings(button));
        }
    }

    private void SynchronizeWheelReverseCalibration(WheelFilterSettings previous, WheelFilterSettings next)
    {
        if (!next.IsReverseScrollFilterAutomaticMode)
        {
            StopWheelReverseCalibration(false);
        }
        else if (!previous.IsReverseScrollFilterAutomaticMode ||
                 previous.ReverseScrollRangeEndMilliseconds != next.ReverseScrollRangeEndMilliseconds ||
                 _wheelReverseCalibrationState is null)
        {
            StartWheelReverseCalibration(next);
        }
    }

    private void StepAutomaticCalibrations()
    {
        StepDoubleClickCalibrations();
        if (_clickLogService is null)
        {
            return;
        }

        if (_dragCalibrationStates.Count > 0)
        {
            var buttonEntries = _clickLogService.GetButtonSnapshot();
            foreach (var (button, state) in _dragCalibrationStates.ToArray())
            {
                var current = state;
                foreach (var entry in buttonEntries.Where(entry => entry.Event.Button == button && entry.RecordedAt > state.LastProcessedAt))
                {
                    current = StepDragCalibration(button, current, entry);
                }

                _dragCalibrationStates[button] = current;
            }
        }

        if (_wheelReverseCalibrationState is { } wheelState)
        {
            foreach (var entry in _clickLogService.GetWheelSnapshot().Where(entry => entry.RecordedAt > wheelState.LastProcessedAt))
            {
                wheelState = StepWheelReverseCalibration(wheelState, entry);
            }

            _wheelReverseCalibrationState = wheelState;
        }
    }

    /// <summary>
    /// The session service samples one button at a time. While an automatic button's session runs
    /// it is left alone; a finished session's recommendation is applied and the next automatic
    /// button (or the same one again) starts a new session.
    /// </summary>
    private void StepDoubleClickCalibrations()
    {
        if (_calibrationSessionService is null || _doubleClickCalibrationStates.Count == 0)
        {
            return;
        }

        var session = _calibrationSessionService.GetState();
        if (session.IsActive && _doubleClickCalibrationStates.ContainsKey(session.Button))
        {
            return;
        }

        if (session.IsCompleted && _doubleClickCalibrationStates.TryGetValue(session.Button, out var state))
        {
            ApplyDoubleClickRecommendation(session.Button, state, session);
        }

        var buttons = _doubleClickCalibrationStates.Keys.Order().ToArray();
        _calibrationSessionService.StartSession(buttons.FirstOrDefault(button => button > session.Button, buttons[0]));
    }

    /// <summary>
    /// Raises the range end past the recommended threshold when the session found it higher than
    /// the threshold it was measured with. The policy never lowers it.
    /// </summary>
    private void ApplyDoubleClickRecommendation(MouseButton button, DoubleClickCalibrationState state, CalibrationSessionState session)
    {
        if (session.Recommendation is not { } recommendation ||
            recommendation.RecommendedThresholdMilliseconds <= recommendation.CurrentThresholdMilliseconds ||
            !AutoCalibrationThresholdPolicy.TryRaise(
                state.CurrentThresholdMilliseconds,
                recommendation.RecommendedThresholdMilliseconds,
                _timingOptions.ButtonAutoCalibrationMaximumThresholdMilliseconds,
                out var updated))
        {
            return;
        }

        PersistCalibratedButtonSettings(button, GetAppliedSettings(button) with { RangeStartMilliseconds = 0, RangeEndMilliseconds = updated });
        if (_doubleClickCalibrationStates.ContainsKey(button))
        {
            _doubleClickCalibrationStates[button] = state with { CurrentThresholdMilliseconds = updated };
        }
    }

    /// <summary>
    /// Follows one button's log through a drag. A release held back by drag protection is
    /// remembered; a re-press that swallows it means the protection worked. When the held release
    /// went out at its deadline and the button came down again soon after, the drop outlasted the
    /// timeout, and the timeout is raised past that gap.
    /// </summary>
    private DragCalibrationState StepDragCalibration(MouseButton button, DragCalibrationState state, ClickLogEntry entry)
    {
        state = state with { LastProcessedAt = entry.RecordedAt };
        var mouseEvent = entry.Event;
        if (mouseEvent.Action == MouseAction.Down && entry.DecisionKind == FilterDecisionKind.SuppressedDuringDragProtection)
        {
            return state with { PendingPhysicalReleaseTimestampMilliseconds = null };
        }

        if (mouseEvent.Action == MouseAction.Down)
        {
            if (state is { StartEntry: not null, PendingPhysicalReleaseTimestampMilliseconds: { } releasedAt } &&
                AutoCalibrationThresholdPolicy.TryRaise(
                    state.CurrentReleaseTimeoutMilliseconds,
                    mouseEvent.TimestampMilliseconds - releasedAt,
                    _timingOptions.DragAutoCalibrationMaximumReleaseTimeoutMilliseconds,
                    out var updated))
            {
                PersistCalibratedButtonSettings(button, GetAppliedSettings(button) with { DragReleaseTimeoutMilliseconds = updated });
                state = state with { CurrentReleaseTimeoutMilliseconds = updated };
            }

            return state with { StartEntry = entry.WasBlocked ? null : entry, PendingPhysicalReleaseTimestampMilliseconds = null };
        }

        if (mouseEvent.Action == MouseAction.Up && entry.DecisionKind == FilterDecisionKind.SuppressedDuringDragProtection)
        {
            return state with { PendingPhysicalReleaseTimestampMilliseconds = state.PendingPhysicalReleaseTimestampMilliseconds ?? mouseEvent.TimestampMilliseconds };
        }

        if (entry.DecisionKind == FilterDecisionKind.ReleasedDragProtection)
        {
            return state with { HoldsCount = state.HoldsCount + 1 };
        }

        if (mouseEvent.Action == MouseAction.Up && !entry.WasBlocked && state.StartEntry is not null)
        {
            return state with { HoldsCount = state.HoldsCount + 1, StartEntry = null, PendingPhysicalReleaseTimestampMilliseconds = null };
        }

        return state;
    }

    /// <summary>
    /// A tick that went through against the direction of the tick before it, sooner than the
    /// calibration maximum, is taken as a reverse fault the range missed, and the range end is
    /// raised past its interval.
    /// </summary>
    private WheelCalibrationState StepWheelReverseCalibration(WheelCalibrationState state, ClickLogEntry entry)
    {
        state = state with { LastProcessedAt = entry.RecordedAt, TicksCount = state.TicksCount + 1 };
        if (entry.WasBlocked)
        {
            return state;
        }

        if (state.PreviousEntry is { } previous &&
            Math.Sign(previous.Event.WheelDelta) != Math.Sign(entry.Event.WheelDelta) &&
            entry.IntervalSinceLastUpMilliseconds is { } interval &&
            AutoCalibrationThresholdPolicy.TryRaise(
                state.CurrentThresholdMilliseconds,
                interval,
                _timingOptions.WheelReverseAutoCalibrationMaximumThresholdMilliseconds,
                out var updated))
        {
            PersistCalibratedWheelSettings(_wheelState.Applied with { ReverseScrollRangeStartMilliseconds = 0, ReverseScrollRangeEndMilliseconds = updated });
            state = state with { CurrentThresholdMilliseconds = updated };
        }

        return state with { PreviousEntry = entry };
    }

    /// <summary>
    /// Saves a calibrated value. The editor follows it only while it holds no unapplied edits.
    /// </summary>
    private void PersistCalibratedButtonSettings(MouseButton button, ButtonFilterSettings settings)
    {
        var draftFollows = GetDraftSettings(button) == GetAppliedSettings(button);
        PersistButtonSettings(button, settings);
        if (draftFollows)
        {
            SetDraftSettings(button, GetAppliedSettings(button));
            if (SelectedButtonKind == button)
            {
                LoadSelectionFromDraft();
            }
        }

        RefreshSelectionDerivedState();
    }

    private void PersistCalibratedWheelSettings(WheelFilterSettings settings)
    {
        var draftFollows = _wheelState.Draft == _wheelState.Applied;
        PersistWheelSettings(settings);
        _wheelState = _wheelState with { Applied = settings, Draft = draftFollows ? settings : _wheelState.Draft };
        if (draftFollows)
        {
            LoadSelectionFromDraft();
        }

        RefreshSelectionDerivedState();
    }
}
