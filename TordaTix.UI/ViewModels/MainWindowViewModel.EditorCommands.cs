/*
 * Commands and computed properties for the main window's settings editor, log tabs and diagnostics
 * panel. The mode commands for the selected button or wheel pass their flag and range changes
 * through UpdateSelectionState. The auto variants first call TryOpenUpgradeForLockedFeature and
 * stop if it returns true. ApplySettings rounds and clamps the Selected* editing values into a
 * settings record, persists it, stores it as the draft and then synchronizes the running
 * calibrations; ResetSelectedButton stops calibrations before persisting reset defaults.
 * RefreshDiagnosticsState pulls overview and detail snapshots from the diagnostics service and
 * rebuilds tiles, issues, summary and charts only when a snapshot timestamp or the selected target
 * has changed, or when forced.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Threading;
using TordaTix.Abstractions.Contracts;
using TordaTix.Abstractions.Models;

namespace TordaTix.UI.ViewModels;

/// <summary>
/// Provides the main UI state and commands.
/// </summary>
public partial class MainWindowViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// The CommunityToolkit source generator exposes each [RelayCommand] method as a command
    /// property named after it with a Command suffix, for example SelectMiddleButtonCommand.
    /// </summary>
    [RelayCommand]
    private void SelectMiddleButton()
    {
        SelectedButtonKind = MouseButton.Middle;
    }

    [RelayCommand]
    private void ToggleMainButtonVisibility(MouseButton button)
    {
        // Visibility is read before and after the toggle so that a feedback message appears only
        // when the visible state actually changed.
        var wasVisible = IsButtonVisible(button);
        // A button value with no case here toggles nothing, so wasVisible equals isVisible and the
        // method returns without a message.
        switch (button)
        {
            case MouseButton.Left:
                ShowLeftButton = !ShowLeftButton;
                break;
            case MouseButton.Wheel:
                ShowWheelButton = !ShowWheelButton;
                break;
            case MouseButton.Right:
                ShowRightButton = !ShowRightButton;
                break;
            case MouseButton.Middle:
                ShowMiddleButton = !ShowMiddleButton;
                break;
        }

        var isVisible = IsButtonVisible(button);
        if (wasVisible == isVisible)
        {
            return;
        }

        // Example: Left is visible and gets toggled off, so isVisible is false and the key chosen
        // is SettingsFeedbackLeftButtonRemoved.
        ShowSettingsChangeMessage(isVisible ? GetMainButtonAddedMessageKey(button) : GetMainButtonRemovedMessageKey(button));
    }

    private void ShowSettingsChangeMessage(string key)
    {
        // Feedback is shown only while the settings overlay is open; in any other state this
        // method does nothing.
        if (!IsSettingsOverlayOpen)
        {
            return;
        }

        // Opacity is set to 0 before the text changes, and the return to 1 is posted at Background
        // priority so the view can see the 0 first and show the new message again even when an
        // earlier one is still visible.
        SettingsChangeMessageOpacity = 0;
        SettingsChangeMessage = Text(key);
        Dispatcher.UIThread.Post(() => SettingsChangeMessageOpacity = 1, DispatcherPriority.Background);
    }

    /// <summary>
    /// Maps a button to the localization key of its "added" message; any other value falls back to
    /// the theme-changed key.
    /// </summary>
    private static string GetMainButtonAddedMessageKey(MouseButton button) =>
        button switch
        {
            MouseButton.Left => "SettingsFeedbackLeftButtonAdded",
            MouseButton.Wheel => "SettingsFeedbackWheelAdded",
            MouseButton.Right => "SettingsFeedbackRightButtonAdded",
            MouseButton.Middle => "SettingsFeedbackMiddleButtonAdded",
            _ => "SettingsFeedbackThemeChanged"
        };

    /// <summary>
    /// Mirror of the added-key mapping for removals, with the same theme-changed fallback.
    /// </summary>
    private static string GetMainButtonRemovedMessageKey(MouseButton button) =>
        button switch
        {
            MouseButton.Left => "SettingsFeedbackLeftButtonRemoved",
            MouseButton.Wheel => "SettingsFeedbackWheelRemoved",
            MouseButton.Right => "SettingsFeedbackRightButtonRemoved",
            MouseButton.Middle => "SettingsFeedbackMiddleButtonRemoved",
            _ => "SettingsFeedbackThemeChanged"
        };

    /// <summary>
    /// Manual mode turns the double-click fix on and clears the automatic flag, leaving the current
    /// range values in place for the user to edit.
    /// </summary>
    [RelayCommand]
    private void SetDoubleClickManualMode()
    {
        UpdateSelectionState(() =>
        {
            SelectedDoubleClickFixEnabled = true;
            IsSelectedButtonAutomatic = false;
        });
    }

    [RelayCommand]
    private void SetDoubleClickAutoMode()
    {
        // When TryOpenUpgradeForLockedFeature, given HasAutoCalibrationAccess, returns true, the
        // command ends here and the selection stays unchanged.
        if (TryOpenUpgradeForLockedFeature(HasAutoCalibrationAccess))
        {
            return;
        }

        UpdateSelectionState(() =>
        {
            SelectedDoubleClickFixEnabled = true;
            IsSelectedButtonAutomatic = true;
            // Auto mode seeds the range as 0 up to the configured calibration start threshold, and
            // sets press restore to 150, which are the same start and restore values ApplySettings
            // writes for automatic mode.
            SelectedDoubleClickRangeStartMilliseconds = 0;
            SelectedDoubleClickRangeEndMilliseconds = _timingOptions.ButtonAutoCalibrationStartThresholdMilliseconds;
            SelectedPressRestoreThresholdMilliseconds = 150;
        });
    }

    [RelayCommand]
    private void SetDoubleClickDisabledMode()
    {
        // Disabling clears both flags but keeps the range values, so switching back to manual
        // shows the previous numbers.
        UpdateSelectionState(() =>
        {
            SelectedDoubleClickFixEnabled = false;
            IsSelectedButtonAutomatic = false;
        });
    }

    [RelayCommand]
    private void SetDragManualMode()
    {
        UpdateSelectionState(() =>
        {
            SelectedDragFixEnabled = true;
            IsSelectedDragAutomatic = false;
        });
    }

    [RelayCommand]
    private void SetDragAutoMode()
    {
        if (TryOpenUpgradeForLockedFeature(HasAutoCalibrationAccess))
        {
            return;
        }

        UpdateSelectionState(() =>
        {
            SelectedDragFixEnabled = true;
            IsSelectedDragAutomatic = true;
            // Drag auto mode seeds delay and timeout from the timing options' calibration start
            // values; on apply the delay is forced back to that start value, while the timeout is
            // clamped to the automatic maximum.
            SelectedDragActivationDelayMilliseconds = _timingOptions.DragAutoCalibrationStartActivationDelayMilliseconds;
            SelectedDragReleaseTimeoutMilliseconds = _timingOptions.DragAutoCalibrationStartReleaseTimeoutMilliseconds;
        });
    }

    [RelayCommand]
    private void SetDragDisabledMode()
    {
        UpdateSelectionState(() =>
        {
            SelectedDragFixEnabled = false;
            IsSelectedDragAutomatic = false;
        });
    }

    [RelayCommand]
    private void SetWheelExtraTickManualMode()
    {
        UpdateSelectionState(() =>
        {
            SelectedWheelExtraTickFilterEnabled = true;
            IsSelectedWheelExtraTickAutomatic = false;
        });
    }

    [RelayCommand]
    private void SetWheelExtraTickAutoMode()
    {
        if (TryOpenUpgradeForLockedFeature(HasAutoCalibrationAccess))
        {
            return;
        }

        UpdateSelectionState(() =>
        {
            SelectedWheelExtraTickFilterEnabled = true;
            IsSelectedWheelExtraTickAutomatic = true;
            // In automatic mode ApplySettings also writes this same threshold as the range end, so
            // the extra-tick end cannot be tuned while automatic.
            SelectedWheelExtraTickRangeStartMilliseconds = 0;
            SelectedWheelExtraTickRangeEndMilliseconds = _timingOptions.WheelExtraTickAutomaticThresholdMilliseconds;
        });
    }

    [RelayCommand]
    private void SetWheelExtraTickDisabledMode()
    {
        UpdateSelectionState(() =>
        {
            SelectedWheelExtraTickFilterEnabled = false;
            IsSelectedWheelExtraTickAutomatic = false;
        });
    }

    [RelayCommand]
    private void SetWheelReverseManualMode()
    {
        UpdateSelectionState(() =>
        {
            SelectedWheelReverseFilterEnabled = true;
            IsSelectedWheelReverseAutomatic = false;
        });
    }

    [RelayCommand]
    private void SetWheelReverseAutoMode()
    {
        if (TryOpenUpgradeForLockedFeature(HasAutoCalibrationAccess))
        {
            return;
        }

        UpdateSelectionState(() =>
        {
            SelectedWheelReverseFilterEnabled = true;
            IsSelectedWheelReverseAutomatic = true;
            // Unlike extra-tick auto mode, ApplySettings keeps the user's reverse range end in
            // automatic mode and only clamps it to the automatic maximum threshold.
            SelectedWheelReverseRangeStartMilliseconds = 0;
            SelectedWheelReverseRangeEndMilliseconds = _timingOptions.WheelReverseAutoCalibrationStartThresholdMilliseconds;
        });
    }

    [RelayCommand]
    private void SetWheelReverseDisabledMode()
    {
        UpdateSelectionState(() =>
        {
            SelectedWheelReverseFilterEnabled = false;
            IsSelectedWheelReverseAutomatic = false;
        });
    }

    [RelayCommand]
    private void SelectInfoTab()
    {
        SetAnalyticsPanelTab(AnalyticsPanelTab.Info);
    }

    [RelayCommand]
    private void SelectLogsTab()
    {
        SetAnalyticsPanelTab(AnalyticsPanelTab.Logs);
    }

    [RelayCommand]
    private void SelectDiagnosticsTab()
    {
        SetAnalyticsPanelTab(AnalyticsPanelTab.Diagnostics);
        // Opening the diagnostics tab also refreshes diagnostics without forcing it, so tiles are
        // rebuilt only when the snapshot changed or no tiles exist yet.
        RefreshDiagnosticsState();
    }

    [RelayCommand]
    private void SelectRepairLogTab()
    {
        // The log tab commands only switch the visible log; clearing is handled by
        // ResetSelectedLogTab.
        SetLogTab(LogTab.Repairs);
    }

    [RelayCommand]
    private void SelectButtonLogTab()
    {
        SetLogTab(LogTab.Buttons);
    }

    [RelayCommand]
    private void SelectWheelLogTab()
    {
        SetLogTab(LogTab.Wheel);
    }

    [RelayCommand]
    private void ResetAnalyticsMetrics()
    {
        ResetAnalyticsState();
    }

    [RelayCommand]
    private void ResetSelectedLogTab()
    {
        // Clears only the log of the currently selected tab. Without a click log service the local
        // collection is cleared directly; with one, the service clears its log and
        // RebuildLogEntries rebuilds the displayed entries.
        switch (_selectedLogTab)
        {
            case LogTab.Repairs:
                if (_clickLogService is null)
                {
                    RepairEntries.Clear();
                }
                else
                {
                    _clickLogService.ClearRepairLog();
                }
                RebuildLogEntries();
                break;
            case LogTab.Buttons:
                if (_clickLogService is null)
                {
                    ButtonEntries.Clear();
                }
                else
                {
                    _clickLogService.ClearButtonLog();
                }
                RebuildLogEntries();
                break;
            case LogTab.Wheel:
                if (_clickLogService is null)
                {
                    WheelEntries.Clear();
                }
                else
                {
                    _clickLogService.ClearWheelLog();
                }
                RebuildLogEntries();
                break;
        }

        // Runs for every tab value, including one that matched no case above.
        RefreshLogTabDerivedState();
    }

    [RelayCommand]
    private void ApplySettings()
    {
        // Without a settings service nothing is applied or persisted, and the draft stays
        // unchanged.
        if (_settingsService is null)
        {
            return;
        }

        if (IsWheelButtonSelected)
        {
            // The applied wheel settings are captured before being replaced so
            // SynchronizeWheelReverseCalibration can compare the old and new records.
            var previousWheelSettings = _wheelState.Applied;
            // Built with `with` from the draft, so unlisted fields keep their draft values. Each
            // automatic flag is true only when its filter is also enabled. Example: a manual start
            // of 12.6 rounds to 13 and is clamped to 0..MaximumWheelExtraTickRangeMilliseconds;
            // Math.Round rounds midpoints to even, so 12.5 becomes 12.
            var nextWheelSettings = _wheelState.Draft with
            {
                IsExtraTickFilterEnabled = SelectedWheelExtraTickFilterEnabled,
                IsExtraTickFilterAutomaticMode = SelectedWheelExtraTickFilterEnabled && IsSelectedWheelExtraTickAutomatic,
                ExtraTickRangeStartMilliseconds = IsSelectedWheelExtraTickAutomatic ? 0 : Clamp((int)Math.Round(SelectedWheelExtraTickRangeStartMilliseconds), 0, MaximumWheelExtraTickRangeMilliseconds),
                ExtraTickRangeEndMilliseconds = IsSelectedWheelExtraTickAutomatic
                    ? _timingOptions.WheelExtraTickAutomaticThresholdMilliseconds
                    : Clamp((int)Math.Round(SelectedWheelExtraTickRangeEndMilliseconds), 0, MaximumWheelExtraTickRangeMilliseconds),
                IsReverseScrollFilterEnabled = SelectedWheelReverseFilterEnabled,
                IsReverseScrollFilterAutomaticMode = SelectedWheelReverseFilterEnabled && IsSelectedWheelReverseAutomatic,
                ReverseScrollRangeStartMilliseconds = IsSelectedWheelReverseAutomatic ? 0 : Clamp((int)Math.Round(SelectedWheelReverseRangeStartMilliseconds), 0, MaximumWheelReverseRangeMilliseconds),
                ReverseScrollRangeEndMilliseconds = IsSelectedWheelReverseAutomatic
                    ? Clamp((int)Math.Round(SelectedWheelReverseRangeEndMilliseconds), 0, _timingOptions.WheelReverseAutoCalibrationMaximumThresholdMilliseconds)
                    : Clamp((int)Math.Round(SelectedWheelReverseRangeEndMilliseconds), 0, MaximumWheelReverseRangeMilliseconds)
            };

            // The record is persisted first, and applied and draft are then set to the same
            // record, leaving no pending edits.
            PersistWheelSettings(nextWheelSettings);
            _wheelState = _wheelState with
            {
                Applied = nextWheelSettings,
                Draft = nextWheelSettings
            };

            // Extra-tick calibration is stopped on every wheel apply, while reverse calibration is
            // synchronized from the previous and new settings.
            StopWheelExtraTickCalibration(false);
            SynchronizeWheelReverseCalibration(previousWheelSettings, nextWheelSettings);
            RefreshSelectionDerivedState();
            ApplyStartupPreference();
            return;
        }

        // The button branch keeps the previously applied record so both calibration synchronizers
        // can compare it with the new one.
        var previousSettings = GetAppliedSettings(SelectedButtonKind);
        // Manual ranges are clamped to 0..100, press restore to 50..500, drag delay to
        // 50..MaximumDragActivationDelayMilliseconds and release timeout to 1..150. In automatic
        // mode the start is 0 and press restore is 150, and the end is clamped to the automatic
        // maximum; e.g. a manual end of 120.4 rounds to 120 and becomes 100.
        var nextSetting = GetDraftSettings(SelectedButtonKind) with
        {
            IsEnabled = SelectedDoubleClickFixEnabled,
            RangeStartMilliseconds = IsSelectedButtonAutomatic ? 0 : Clamp((int)Math.Round(SelectedDoubleClickRangeStartMilliseconds), 0, 100),
            RangeEndMilliseconds = IsSelectedButtonAutomatic
                ? Clamp((int)Math.Round(SelectedDoubleClickRangeEndMilliseconds), 0, _timingOptions.ButtonAutoCalibrationMaximumThresholdMilliseconds)
                : Clamp((int)Math.Round(SelectedDoubleClickRangeEndMilliseconds), 0, 100),
            PressRestoreThresholdMilliseconds = IsSelectedButtonAutomatic ? 150 : Clamp((int)Math.Round(SelectedPressRestoreThresholdMilliseconds), 50, 500),
            IsAutomaticMode = SelectedDoubleClickFixEnabled && IsSelectedButtonAutomatic,
            IsDragFixEnabled = SelectedDragFixEnabled,
            IsDragAutomaticMode = SelectedDragFixEnabled && IsSelectedDragAutomatic,
            DragActivationDelayMilliseconds = IsSelectedDragAutomatic ? _timingOptions.DragAutoCalibrationStartActivationDelayMilliseconds : Clamp((int)Math.Round(SelectedDragActivationDelayMilliseconds), 50, MaximumDragActivationDelayMilliseconds),
            DragReleaseTimeoutMilliseconds = IsSelectedDragAutomatic
                ? Clamp((int)Math.Round(SelectedDragReleaseTimeoutMilliseconds), 1, _timingOptions.DragAutoCalibrationMaximumReleaseTimeoutMilliseconds)
                : Clamp((int)Math.Round(SelectedDragReleaseTimeoutMilliseconds), 1, 150)
        };

        // Persist, then store the draft, then synchronize double-click and drag calibration
        // against the previous record, in that order.
        PersistButtonSettings(SelectedButtonKind, nextSetting);
        SetDraftSettings(SelectedButtonKind, nextSetting);
        SynchronizeDoubleClickCalibration(SelectedButtonKind, previousSettings, nextSetting);
        SynchronizeDragCalibration(SelectedButtonKind, previousSettings, nextSetting);
        RefreshSelectionDerivedState();
        // Both branches of ApplySettings finish with ApplyStartupPreference; ResetSelectedButton
        // does not call it.
        ApplyStartupPreference();
    }

    [RelayCommand]
    private void ResetSelectedButton()
    {
        // Reset is also a no-op when no settings service is available.
        if (_settingsService is null)
        {
            return;
        }

        if (IsWheelButtonSelected)
        {
            // Both wheel calibrations are stopped before the reset defaults are built and
            // persisted.
            StopWheelExtraTickCalibration(false);
            StopWheelReverseCalibration(false);
            var wheelSettings = CreateResetWheelSettings();
            PersistWheelSettings(wheelSettings);
            _wheelState = _wheelState with
            {
                Applied = wheelSettings,
                Draft = wheelSettings
            };
            // The Selected* editing values are reloaded from the new draft so the editor shows the
            // reset values instead of the old ones.
            LoadSelectionFromDraft();
            RefreshSelectionDerivedState();
            return;
        }

        // The button branch follows the same order: stop both calibrations, persist the defaults,
        // store the draft, then reload the selection.
        StopDoubleClickCalibration(SelectedButtonKind, false);
        StopDragCalibration(SelectedButtonKind, false);
        var setting = CreateResetButtonSettings();
        PersistButtonSettings(SelectedButtonKind, setting);
        SetDraftSettings(SelectedButtonKind, setting);
        LoadSelectionFromDraft();
        RefreshSelectionDerivedState();
    }

    /// <summary>
    /// The tile overview shows only on the diagnostics tab while no target is selected.
    /// </summary>
    public bool IsDiagnosticsOverviewVisible => IsDiagnosticsTabSelected && !SelectedDiagnosticsTarget.HasValue;

    public bool HasDiagnosticsTiles => DiagnosticsTiles.Count > 0;

    public bool HasDiagnosticsIssues => DiagnosticsIssues.Count > 0;

    public bool IsDiagnosticsIssuesEmpty => !HasDiagnosticsIssues;

    public bool HasDiagnosticsCharts => DiagnosticsCharts.Count > 0;

    /// <summary>
    /// Hold tracking counts as enabled for the wheel or when no target is selected. For a button it
    /// reads IsDragFixEnabled from the current persisted settings, and the `== true` comparison
    /// turns a missing service into false.
    /// </summary>
    public bool IsHoldDiagnosticsTrackingEnabled =>
        SelectedDiagnosticsTarget == DiagnosticsTarget.Wheel ||
        SelectedDiagnosticsTarget is null ||
        _settingsService?.GetCurrent().GetButtonSettings(GetMouseButton(SelectedDiagnosticsTarget.Value)).IsDragFixEnabled == true;

    public bool IsDiagnosticsWheelSummaryVisible => SelectedDiagnosticsTarget == DiagnosticsTarget.Wheel;

    /// <summary>
    /// Pattern `or` binds tighter than `&amp;&amp;`, so this means "target is Left, Right or
    /// Middle" and hold tracking is enabled; the wheel or no target gives false.
    /// </summary>
    public bool IsDiagnosticsButtonSummaryWithHoldVisible =>
        SelectedDiagnosticsTarget is DiagnosticsTarget.Left or DiagnosticsTarget.Right or DiagnosticsTarget.Middle &&
        IsHoldDiagnosticsTrackingEnabled;

    public bool IsDiagnosticsButtonSummaryWithoutHoldVisible =>
        SelectedDiagnosticsTarget is DiagnosticsTarget.Left or DiagnosticsTarget.Right or DiagnosticsTarget.Middle &&
        !IsHoldDiagnosticsTrackingEnabled;

    /// <summary>
    /// Access to diagnostic details follows HasProFeatures directly.
    /// </summary>
    public bool HasDiagnosticsDetailsAccess => HasProFeatures;

    public bool IsDiagnosticsDetailsLocked => !HasDiagnosticsDetailsAccess;

    /// <summary>
    /// Each label calls Text on every read, so it reflects the current localization without being
    /// cached.
    /// </summary>
    public string DiagnosticsBackLabel => Text("DiagnosticsBack");

    public string DiagnosticsDetailsLabel => Text("DiagnosticsDetails");

    public string DiagnosticsApplyRecommendationLabel => Text("DiagnosticsApplyRecommendation");
    public string DiagnosticsApplySafeRecommendationLabel => Text("DiagnosticsApplySafeRecommendation");

    public string DiagnosticsApplyEnhancedRecommendationLabel => Text("DiagnosticsApplyEnhancedRecommendation");

    public string DiagnosticsRecommendationsHeaderLabel => Text("DiagnosticsRecommendationsHeader");

    public string DiagnosticsRecommendationApplyNoteLabel => Text("DiagnosticsRecommendationApplyNote");

    public string DiagnosticsRecommendationCautionTooltip => Text("DiagnosticsRecommendationCautionTooltip");

    public string DiagnosticsHoldAggressiveInfoTooltip => Text("DiagnosticsHoldAggressiveInfoTooltip");

    public string DiagnosticsCollectionLimitLabel => Text("DiagnosticsCollectionLimitLabel");

    public string DiagnosticsClearLabel => Text("DiagnosticsClear");

    public string MillisecondsCompactLabel => Text("MillisecondsCompact");

    public string DiagnosticsChartWeekLabel => Text("DiagnosticsChartWeek");

    public string DiagnosticsChartMonthLabel => Text("DiagnosticsChartMonth");

    public string DiagnosticsChartAllTimeLabel => Text("DiagnosticsChartAllTime");

    public string DiagnosticsNoDataText => Text("DiagnosticsNoData");

    public string DiagnosticsDeleteAllDataLabel => Text("DiagnosticsDeleteAllData");

    public string DiagnosticsDeleteAllDataConfirmLabel => Text("DiagnosticsDeleteAllDataConfirm");

    public string DiagnosticsDeleteAllDataCancelLabel => Text("DiagnosticsDeleteAllDataCancel");

    /// <summary>
    /// A null target falls through to the button prompt.
    /// </summary>
    public string DiagnosticsDeleteAllDataPrompt =>
        SelectedDiagnosticsTarget == DiagnosticsTarget.Wheel
            ? Text("DiagnosticsDeleteAllDataPromptWheel")
            : Text("DiagnosticsDeleteAllDataPromptButton");
    public bool IsDiagnosticsChartWeekSelected => SelectedDiagnosticsChartRange == DiagnosticsChartRange.Week;

    public bool IsDiagnosticsChartMonthSelected => SelectedDiagnosticsChartRange == DiagnosticsChartRange.Month;

    public bool IsDiagnosticsChartAllTimeSelected => SelectedDiagnosticsChartRange == DiagnosticsChartRange.AllTime;

    /// <summary>
    /// The clear action is hidden while its confirmation is showing, so only one of the two is
    /// visible.
    /// </summary>
    public bool IsDiagnosticsClearActionVisible => IsDiagnosticsDetailVisible && !IsDiagnosticsClearConfirmationVisible;

    /// <summary>
    /// force is passed to both snapshot calls and also bypasses the local timestamp checks.
    /// </summary>
    private void RefreshDiagnosticsState(bool force = false)
    {
        if (_diagnosticsService is null)
        {
            return;
        }

        var overview = _diagnosticsService.GetOverviewSnapshot(force);
        // Tiles are rebuilt when forced, when the overview timestamp differs from the last one
        // used, or when the list is empty; an overview without tiles therefore rebuilds on every
        // call.
        if (force || overview.GeneratedAtUtc != _lastDiagnosticsOverviewGeneratedAtUtc || DiagnosticsTiles.Count == 0)
        {
            DiagnosticsTiles.Clear();
            foreach (var tile in overview.Tiles)
            {
                // The percentage and the severity label are shown only when the tile has enough
                // data; the brush always comes from the severity.
                DiagnosticsTiles.Add(new DiagnosticsTileItemViewModel(
                    tile.Target,
                    GetDiagnosticsTargetIconPathData(tile.Target),
                    GetDiagnosticsTargetLabel(tile.Target),
                    BuildDiagnosticsTileErrorHeadingText(tile),
                    tile.HasEnoughData ? $"{FormatUiPercentage(tile.ErrorPercent)}%" : string.Empty,
                    BuildDiagnosticsTileAnalysisText(tile),
                    tile.HasEnoughData ? GetDiagnosticsSeverityLabel(tile.Severity) : DiagnosticsNoDataText,
                    GetDiagnosticsSeverityBrush(tile.Severity)));
            }

            _lastDiagnosticsOverviewGeneratedAtUtc = overview.GeneratedAtUtc;
            // HasDiagnosticsTiles is computed, so its change must be raised by hand after the
            // collection is rebuilt.
            OnPropertyChanged(nameof(HasDiagnosticsTiles));
        }

        // With no target, all detail state is emptied and the recommendation becomes all-false and
        // null.
        if (SelectedDiagnosticsTarget is not { } selectedTarget)
        {
            DiagnosticsIssues.Clear();
            DiagnosticsDetailTitle = string.Empty;
            DiagnosticsDetailIconPathData = string.Empty;
            DiagnosticsSummaryPrimaryLabel = string.Empty;
            DiagnosticsSummaryPrimaryValue = string.Empty;
            DiagnosticsSummarySecondaryLabel = string.Empty;
            DiagnosticsSummarySecondaryValue = string.Empty;
            DiagnosticsSummaryTertiaryLabel = string.Empty;
            DiagnosticsSummaryTertiaryValue = string.Empty;
            DiagnosticsSummaryPercentLabel = string.Empty;
            DiagnosticsSummaryPercentValue = string.Empty;
            DiagnosticsCharts.Clear();
            _currentDiagnosticsDetail = null;
            _currentDiagnosticsRecommendation = new DiagnosticsRecommendation(false, false, false, false, null, null, null, null, null, null, null);
            // Resetting the timestamp to MinValue and the target to null makes the next selected
            // target always rebuild its detail.
            _lastDiagnosticsDetailGeneratedAtUtc = DateTimeOffset.MinValue;
            _lastDiagnosticsDetailTarget = null;
            OnPropertyChanged(nameof(HasDiagnosticsIssues));
            OnPropertyChanged(nameof(IsDiagnosticsIssuesEmpty));
            OnPropertyChanged(nameof(HasDiagnosticsCharts));
            OnPropertyChanged(nameof(IsHoldDiagnosticsTrackingEnabled));
            OnPropertyChanged(nameof(IsDiagnosticsWheelSummaryVisible));
            OnPropertyChanged(nameof(IsDiagnosticsButtonSummaryWithHoldVisible));
            OnPropertyChanged(nameof(IsDiagnosticsButtonSummaryWithoutHoldVisible));
            return;
        }

        var detail = _diagnosticsService.GetDetailSnapshot(selectedTarget, force);
        // The detail rebuild is skipped only when the timestamp and the target both match the last
        // build, so switching targets always rebuilds.
        if (!force && detail.GeneratedAtUtc == _lastDiagnosticsDetailGeneratedAtUtc && _lastDiagnosticsDetailTarget == selectedTarget)
        {
            return;
        }

        DiagnosticsDetailTitle = GetDiagnosticsTargetLabel(detail.Target);
        DiagnosticsDetailIconPathData = GetDiagnosticsTargetIconPathData(detail.Target);
        _currentDiagnosticsDetail = detail;
        PopulateDiagnosticsSummary(detail);
        PopulateDiagnosticsChart(detail);

        DiagnosticsIssues.Clear();
        foreach (var issue in detail.Issues)
        {
            // Each issue item is built with the recommendation from the same snapshot.
            DiagnosticsIssues.Add(BuildDiagnosticsIssueItem(issue, detail.Recommendation));
        }

        // The cache fields are updated only after the rebuild, so the skip check compares against
        // the last snapshot actually shown.
        _currentDiagnosticsRecommendation = detail.Recommendation;
        _lastDiagnosticsDetailGeneratedAtUtc = detail.GeneratedAtUtc;
        _lastDiagnosticsDetailTarget = selectedTarget;
        // These computed properties depend on the collections and on the selected target, so they
        // are raised after every rebuild, just as in the no-target branch.
        OnPropertyChanged(nameof(HasDiagnosticsIssues));
        OnPropertyChanged(nameof(IsDiagnosticsIssuesEmpty));
        OnPropertyChanged(nameof(HasDiagnosticsCharts));
        OnPropertyChanged(nameof(IsHoldDiagnosticsTrackingEnabled));
        OnPropertyChanged(nameof(IsDiagnosticsWheelSummaryVisible));
        OnPropertyChanged(nameof(IsDiagnosticsButtonSummaryWithHoldVisible));
        OnPropertyChanged(nameof(IsDiagnosticsButtonSummaryWithoutHoldVisible));
    }
}
