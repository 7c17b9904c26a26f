/*
 * Builds the diagnostics panel's display values and handles its commands for the main window view
 * model. Each target maps to a mouse button. That button supplies the tile's label and icon, and
 * it receives the settings when a recommendation is applied. Choosing a target opens its detail:
 * the change handler closes any open confirmation, refreshes the state and raises the properties
 * that depend on the selection. Clearing data and removing an issue each take two steps: a request
 * shows a confirmation, and the confirm calls the diagnostics service and forces a refresh. Apply
 * turns a card's recommendation into manual filter settings, saves them, reloads the editor and
 * refreshes the diagnostics.
 */
using Avalonia.Media;
using Avalonia.Media.Immutable;
using CommunityToolkit.Mvvm.Input;
using TordaTix.Abstractions.Models;

namespace TordaTix.UI.ViewModels;

public partial class MainWindowViewModel
{
    /// <summary>
    /// The chart canvas is 520 by 144 and its plot 492 by 116, so the plot sits 14 in on each side.
    /// </summary>
    private const double DiagnosticsChartPadding = 14d;

    /// <summary>
    /// A 24 by 24 mouse outline, and the part of it each target lights up.
    /// </summary>
    private const string MouseBodyPathData = "M12,2 C8.1,2 5,5.1 5,9 L5,15 C5,18.9 8.1,22 12,22 C15.9,22 19,18.9 19,15 L19,9 C19,5.1 15.9,2 12,2 Z ";

    /// <summary>
    /// One fixed brush per severity, shared by every tile and card. GetDiagnosticsSeverityBrush
    /// reads it through the dictionary indexer, so a severity with no entry here throws
    /// KeyNotFoundException.
    /// </summary>
    private static readonly IReadOnlyDictionary<DiagnosticsSeverity, IBrush> SeverityBrushes = new Dictionary<DiagnosticsSeverity, IBrush>
    {
        [DiagnosticsSeverity.NoData] = new ImmutableSolidColorBrush(Color.FromRgb(0x8A, 0x8F, 0x98)),
        [DiagnosticsSeverity.Excellent] = new ImmutableSolidColorBrush(Color.FromRgb(0x2E, 0x9E, 0x5B)),
        [DiagnosticsSeverity.Good] = new ImmutableSolidColorBrush(Color.FromRgb(0x7B, 0xB6, 0x61)),
        [DiagnosticsSeverity.Moderate] = new ImmutableSolidColorBrush(Color.FromRgb(0xE0, 0xA0, 0x30)),
        [DiagnosticsSeverity.Poor] = new ImmutableSolidColorBrush(Color.FromRgb(0xE0, 0x6A, 0x30)),
        [DiagnosticsSeverity.Critical] = new ImmutableSolidColorBrush(Color.FromRgb(0xD0, 0x3B, 0x3B))
    };

    /// <summary>
    /// The last detail snapshot shown. A chart range change redraws the chart from it; while it is
    /// null, a range change only updates the range toggles.
    /// </summary>
    private DiagnosticsDetailSnapshot? _currentDiagnosticsDetail;
    private DateTimeOffset _lastDiagnosticsOverviewGeneratedAtUtc;
    private DateTimeOffset _lastDiagnosticsDetailGeneratedAtUtc;
    private DiagnosticsTarget? _lastDiagnosticsDetailTarget;

    /// <summary>
    /// True only while the diagnostics tab is selected and a target is chosen.
    /// OnSelectedDiagnosticsTargetChanged raises it when the target changes.
    /// </summary>
    public bool IsDiagnosticsDetailVisible => IsDiagnosticsTabSelected && SelectedDiagnosticsTarget is not null;

    /// <summary>
    /// The issue cards bind these through the window's data context.
    /// </summary>
    public string ActionsHeader => DiagnosticsRecommendationsHeaderLabel;

    public string ApplyHint => DiagnosticsRecommendationApplyNoteLabel;

    public string ActionHintTooltip => DiagnosticsRecommendationCautionTooltip;

    /// <summary>
    /// The issue cards bind these through their list's data context, which is this view model.
    /// </summary>
    public string LimitLabel => DiagnosticsCollectionLimitLabel;

    public string LimitUnitText => MillisecondsCompactLabel;

    public string RemoveText => DiagnosticsClearLabel;

    /// <summary>
    /// Read through Text under its resource key on every get, not through a label property like the
    /// texts around it.
    /// </summary>
    public string RemoveConfirmationText => Text("DiagnosticsClearIssuePrompt");

    public string ConfirmRemoveText => DiagnosticsDeleteAllDataConfirmLabel;

    public string CancelText => DiagnosticsDeleteAllDataCancelLabel;

    /// <summary>
    /// Left, Right and Middle map to the buttons of the same name; every other target, the wheel
    /// included, maps to MouseButton.Wheel.
    /// </summary>
    private static MouseButton GetMouseButton(DiagnosticsTarget target) => target switch
    {
        DiagnosticsTarget.Left => MouseButton.Left,
        DiagnosticsTarget.Right => MouseButton.Right,
        DiagnosticsTarget.Middle => MouseButton.Middle,
        _ => MouseButton.Wheel
    };

    /// <summary>
    /// Uses the button's long display name, so a tile names its target the same way the button is
    /// named elsewhere.
    /// </summary>
    private string GetDiagnosticsTargetLabel(DiagnosticsTarget target) => GetButtonLongDisplayName(GetMouseButton(target));

    /// <summary>
    /// Appends the target's highlight figures to the shared outline, giving one path string that
    /// holds both; the fallback branch adds two figures.
    /// </summary>
    private static string GetDiagnosticsTargetIconPathData(DiagnosticsTarget target) => MouseBodyPathData + target switch
    {
        DiagnosticsTarget.Left => "M11,3.1 L11,10 L6,10 L6,9 C6,5.9 8.2,3.5 11,3.1 Z",
        DiagnosticsTarget.Right => "M13,3.1 C15.8,3.5 18,5.9 18,9 L18,10 L13,10 Z",
        DiagnosticsTarget.Middle => "M11,5 L13,5 L13,9 L11,9 Z",
        _ => "M11,4 L13,4 L13,10 L11,10 Z M12,12.5 L10,15 L14,15 Z"
    };

    /// <summary>
    /// Looks up the key built from the enum name, so Good reads the key DiagnosticsSeverityGood;
    /// NoData uses its own text.
    /// </summary>
    private string GetDiagnosticsSeverityLabel(DiagnosticsSeverity severity) =>
        severity == DiagnosticsSeverity.NoData ? DiagnosticsNoDataText : Text("DiagnosticsSeverity" + severity);

    private static IBrush GetDiagnosticsSeverityBrush(DiagnosticsSeverity severity) => SeverityBrushes[severity];

    /// <summary>
    /// Any kind other than FalseDoubleClick and HoldDrop, ReverseWheel for one, gets the
    /// reverse-ticks label.
    /// </summary>
    private string GetDiagnosticsIssueLabel(DiagnosticsIssueKind issueKind) => issueKind switch
    {
        DiagnosticsIssueKind.FalseDoubleClick => Text("DiagnosticsSummaryFalseDoubles"),
        DiagnosticsIssueKind.HoldDrop => Text("DiagnosticsSummaryHoldDrops"),
        _ => Text("DiagnosticsSummaryReverseTicks")
    };

    /// <summary>
    /// The chart plots percentages, so the issue label gets a trailing ", %".
    /// </summary>
    private string GetDiagnosticsChartHeading(DiagnosticsIssueKind issueKind) => $"{GetDiagnosticsIssueLabel(issueKind)}, %";

    /// <summary>
    /// At most two decimals with no trailing zeros, using the UI culture's separator: 2 gives "2",
    /// 1.5 gives "1.5" and 1.234 gives "1.23".
    /// </summary>
    private string FormatDiagnosticsAxisValue(double value) => value.ToString("0.##", UiCulture);

    /// <summary>
    /// A value axis of about four steps of 1, 2 or 5 times a power of ten, widened outward to whole
    /// steps so every point lies inside it.
    /// </summary>
    private static (double Min, double Max, double Step) BuildDiagnosticsChartAxis(double minimum, double maximum)
    {
        var range = maximum - minimum;
        // With equal bounds, or a maximum below the minimum, there is no range. The maximum stands
        // in, or 1 when the maximum is zero or less, so the step below is never zero or negative.
        if (range <= 0)
        {
            range = maximum > 0 ? maximum : 1d;
        }

        var rawStep = range / 4d;
        // The power of ten at or below the raw step: a raw step of 1.75 gives 1, and one of 0.25
        // gives 0.1.
        var magnitude = Math.Pow(10, Math.Floor(Math.Log10(rawStep)));
        // The smallest of 1, 2, 5 or 10 times that power that is not below the raw step. Ten times
        // the power always exceeds the raw step, so First finds a candidate. Example: minimum 0
        // and maximum 7 give range 7, raw step 1.75 and step 2.
        var step = new[] { 1d, 2d, 5d, 10d }.Select(factor => factor * magnitude).First(candidate => candidate >= rawStep);
        // Widens both ends outward to whole steps: with step 2, bounds 0 and 7 become 0 and 8,
        // which is four steps.
        var axisMinimum = Math.Floor(minimum / step) * step;
        var axisMaximum = Math.Ceiling(maximum / step) * step;
        // This happens when both bounds are the same multiple of the step. Example: both 0 give
        // range 1, raw step 0.25 and step 0.5, so the axis goes from 0 to 0 and is widened to 0 to
        // 0.5.
        if (axisMaximum <= axisMinimum)
        {
            axisMaximum = axisMinimum + step;
        }

        return (axisMinimum, axisMaximum, step);
    }

    /// <summary>
    /// The day's error share and counts, and the day's intervals where it has any.
    /// </summary>
    private string BuildDiagnosticsChartTooltip(
        DiagnosticsDailyPoint point,
        DiagnosticsIssueKind issueKind,
        DiagnosticsIssueDailyObservation? observation)
    {
        // The day is shown as its number and full month name in the UI culture; midnight is added
        // only to get a DateTime to format.
        var day = point.Day.ToDateTime(TimeOnly.MinValue).ToString("d MMMM", UiCulture);
        // The first line holds the day, the error share, and the error count over the sample
        // count.
        var share = $"{day}: {FormatUiPercentage(point.ErrorPercent)}% ({point.ErrorCount.ToString(UiCulture)}/{point.SampleCount.ToString(UiCulture)})";
        // With no observation, or one with no intervals, the tooltip is just the share line.
        if (observation is null || observation.Intervals.Count == 0)
        {
            return share;
        }

        // Repeated intervals appear once, in ascending order, separated by commas.
        var intervals = string.Join(", ", observation.Intervals.Distinct().Order().Select(FormatDiagnosticsInterval));
        // The second line comes from the issue kind's per-day format, which gets the day as
        // argument 0 and the interval list as argument 1.
        return share + Environment.NewLine + string.Format(UiCulture, GetDiagnosticsObservationPerDayFormat(issueKind), day, intervals);
    }

    /// <summary>
    /// Needs the recommendation's CanApply flag and a value for the kind. For the two button kinds,
    /// either the Safe or the aggressive value is enough; every other kind needs both a wheel range
    /// start and a range end.
    /// </summary>
    private static bool CanApplyDiagnosticsIssueRecommendation(DiagnosticsIssueKind issueKind, DiagnosticsRecommendation recommendation) =>
        recommendation.CanApply && issueKind switch
        {
            DiagnosticsIssueKind.FalseDoubleClick => recommendation.DoubleClickRangeEndMilliseconds is not null ||
                                                     recommendation.DoubleClickRangeAggressiveEndMilliseconds is not null,
            DiagnosticsIssueKind.HoldDrop => recommendation.DragReleaseTimeoutMilliseconds is not null ||
                                             recommendation.DragReleaseTimeoutAggressiveMilliseconds is not null,
            _ => recommendation.WheelReverseRangeStartMilliseconds is not null &&
                 recommendation.WheelReverseRangeEndMilliseconds is not null
        };

    /// <summary>
    /// The card's apply buttons: the recommended (safe) value first and, where the recommendation
    /// has one, the enhanced value second. A lone value is labelled as the recommendation.
    /// </summary>
    private (DiagnosticsRecommendationActionParameter? Primary, string PrimaryLabel, DiagnosticsRecommendationActionParameter? Enhanced, string EnhancedLabel)
        BuildDiagnosticsRecommendationButtons(DiagnosticsIssueSnapshot issue, DiagnosticsRecommendation recommendation)
    {
        // Works out which values exist for each kind. The wheel kind never has an enhanced value,
        // so it gets at most one button.
        var (hasSafe, hasEnhanced) = issue.IssueKind switch
        {
            DiagnosticsIssueKind.FalseDoubleClick => (recommendation.DoubleClickRangeEndMilliseconds is not null,
                recommendation.DoubleClickRangeAggressiveEndMilliseconds is not null),
            DiagnosticsIssueKind.HoldDrop => (recommendation.DragReleaseTimeoutMilliseconds is not null,
                recommendation.DragReleaseTimeoutAggressiveMilliseconds is not null),
            _ => (recommendation.WheelReverseRangeEndMilliseconds is not null, false)
        };
        // When the recommendation cannot be applied, both buttons are hidden: null parameters and
        // empty labels.
        if (!CanApplyDiagnosticsIssueRecommendation(issue.IssueKind, recommendation))
        {
            return (null, string.Empty, null, string.Empty);
        }

        // When an enhanced value exists, the primary button gets the Safe label. If only the
        // aggressive value exists, Primary is null and only the enhanced button carries a
        // parameter.
        return (
            hasSafe ? new DiagnosticsRecommendationActionParameter(issue.IssueKind, DiagnosticsRecommendationApplyMode.Safe) : null,
            hasEnhanced ? DiagnosticsApplySafeRecommendationLabel : DiagnosticsApplyRecommendationLabel,
            hasEnhanced ? new DiagnosticsRecommendationActionParameter(issue.IssueKind, DiagnosticsRecommendationApplyMode.Enhanced) : null,
            hasEnhanced ? DiagnosticsApplyEnhancedRecommendationLabel : string.Empty);
    }

    /// <summary>
    /// Four tiles without data for the design-time view; the first refresh with a diagnostics
    /// service replaces them.
    /// </summary>
    private void LoadDesignDiagnosticsState()
    {
        // Clears the list first, so repeated calls still leave one tile per target value.
        DiagnosticsTiles.Clear();
        foreach (var target in Enum.GetValues<DiagnosticsTarget>())
        {
            // A placeholder tile with no severity, no trend, zero values, the configured issue
            // upper bound and the minimum timestamp; it is used only to build the heading and
            // analysis texts.
            var tile = new DiagnosticsTileSnapshot(target, DiagnosticsSeverity.NoData, DiagnosticsTrend.NoData, null, 0d, 0,
                _timingOptions.DiagnosticsIssueUpperBoundMilliseconds, false, DateTimeOffset.MinValue);
            DiagnosticsTiles.Add(new DiagnosticsTileItemViewModel(
                target,
                GetDiagnosticsTargetIconPathData(target),
                GetDiagnosticsTargetLabel(target),
                BuildDiagnosticsTileErrorHeadingText(tile),
                string.Empty,
                BuildDiagnosticsTileAnalysisText(tile),
                DiagnosticsNoDataText,
                GetDiagnosticsSeverityBrush(DiagnosticsSeverity.NoData)));
        }

        // Resets the overview timestamp to the minimum value, so no real overview counts as shown
        // yet.
        _lastDiagnosticsOverviewGeneratedAtUtc = DateTimeOffset.MinValue;
        // Raised by hand because the tile list changed above.
        OnPropertyChanged(nameof(HasDiagnosticsTiles));
    }

    partial void OnSelectedDiagnosticsTargetChanged(DiagnosticsTarget? value)
    {
        // A new target closes both the all-data and the per-issue confirmations before the
        // refresh, so neither carries over from the previous target.
        IsDiagnosticsClearConfirmationVisible = false;
        DiagnosticsIssuePendingClear = null;
        RefreshDiagnosticsState();
        // Bindings on these computed properties are notified after the refresh;
        // IsDiagnosticsDetailVisible reads the selected target directly.
        OnPropertyChanged(nameof(IsDiagnosticsOverviewVisible));
        OnPropertyChanged(nameof(IsDiagnosticsDetailVisible));
        OnPropertyChanged(nameof(IsDiagnosticsClearActionVisible));
        OnPropertyChanged(nameof(DiagnosticsDeleteAllDataPrompt));
    }

    partial void OnSelectedDiagnosticsChartRangeChanged(DiagnosticsChartRange value)
    {
        // Re-raised so the three range toggles show the new choice.
        OnPropertyChanged(nameof(IsDiagnosticsChartWeekSelected));
        OnPropertyChanged(nameof(IsDiagnosticsChartMonthSelected));
        OnPropertyChanged(nameof(IsDiagnosticsChartAllTimeSelected));
        // Redraws only when a detail is loaded; otherwise the range is simply kept for the next
        // detail.
        if (_currentDiagnosticsDetail is { } detail)
        {
            PopulateDiagnosticsChart(detail);
        }
    }

    partial void OnIsDiagnosticsClearConfirmationVisibleChanged(bool value)
    {
        // Lets the clear action's binding read its visibility again whenever the confirmation
        // opens or closes.
        OnPropertyChanged(nameof(IsDiagnosticsClearActionVisible));
    }

    partial void OnDiagnosticsIssuePendingClearChanged(DiagnosticsIssueKind? value)
    {
        foreach (var issue in DiagnosticsIssues)
        {
            // Shows the confirmation on the card whose key matches the pending kind and hides it
            // on the others. Null hides it on every card, so only cards of one kind can be asking
            // at a time.
            issue.IsRemoveConfirmationVisible = issue.Key == value;
        }
    }

    /// <summary>
    /// Opens a tile's detail. The details are a Pro feature, so without it the upgrade panel opens
    /// instead.
    /// </summary>
    [RelayCommand]
    private void OpenDiagnosticsTarget(DiagnosticsTarget target)
    {
        // When the access check opens the upgrade panel instead, the selection stays as it was.
        if (TryOpenUpgradeForLockedFeature(HasDiagnosticsDetailsAccess))
        {
            return;
        }

        SelectedDiagnosticsTarget = target;
    }

    [RelayCommand]
    private void DiagnosticsBack()
    {
        // Clearing the target returns to the overview through OnSelectedDiagnosticsTargetChanged.
        SelectedDiagnosticsTarget = null;
    }

    [RelayCommand]
    private void SelectDiagnosticsChartRange(DiagnosticsChartRange range)
    {
        SelectedDiagnosticsChartRange = range;
    }

    [RelayCommand]
    private void DeleteAllDiagnosticsData()
    {
        // This is only the first step and just shows the confirmation;
        // ConfirmDeleteAllDiagnosticsData does the clearing.
        IsDiagnosticsClearConfirmationVisible = true;
    }

    [RelayCommand]
    private void ConfirmDeleteAllDiagnosticsData()
    {
        // Clears only when there is a service and a selected target; the forced refresh reloads
        // the state once the data is gone.
        if (_diagnosticsService is not null && SelectedDiagnosticsTarget is { } target)
        {
            _diagnosticsService.ClearTarget(target);
            RefreshDiagnosticsState(force: true);
        }

        // The confirmation closes in every case, even when nothing was cleared.
        IsDiagnosticsClearConfirmationVisible = false;
    }

    [RelayCommand]
    private void CancelDeleteAllDiagnosticsData()
    {
        IsDiagnosticsClearConfirmationVisible = false;
    }

    [RelayCommand]
    private void RequestRemove(DiagnosticsIssueKind issueKind)
    {
        // Marks one issue kind for removal, which shows that card's confirmation through
        // OnDiagnosticsIssuePendingClearChanged.
        DiagnosticsIssuePendingClear = issueKind;
    }

    [RelayCommand]
    private void ConfirmRemove(DiagnosticsIssueKind issueKind)
    {
        // Same guard as the all-data confirm, but only the given issue kind of the selected target
        // is cleared.
        if (_diagnosticsService is not null && SelectedDiagnosticsTarget is { } target)
        {
            _diagnosticsService.ClearIssue(target, issueKind);
            RefreshDiagnosticsState(force: true);
        }

        // Resetting the pending kind hides the confirmation on every card.
        DiagnosticsIssuePendingClear = null;
    }

    [RelayCommand]
    private void CancelRemove()
    {
        DiagnosticsIssuePendingClear = null;
    }

    /// <summary>
    /// Hands a card's edited collection limit to the diagnostics service, which keeps it within its
    /// bounds; the window calls this when the limit box is left.
    /// </summary>
    public void SetDiagnosticsIssueCollectionLimit(DiagnosticsIssueKind issueKind, int limitMilliseconds)
    {
        // Without a service or a selected target, the edited limit is dropped.
        if (_diagnosticsService is null || SelectedDiagnosticsTarget is not { } target)
        {
            return;
        }

        _diagnosticsService.SetIssueCollectionLimit(target, issueKind, limitMilliseconds);
        // The forced refresh makes the card show the limit as the service stored it.
        RefreshDiagnosticsState(force: true);
    }

    /// <summary>
    /// Applies a card's recommendation to the target's settings as a manual setting, ending the
    /// filter's automatic run, and reloads the editor and the detail.
    /// </summary>
    [RelayCommand]
    private void Apply(DiagnosticsRecommendationActionParameter? parameter)
    {
        // Needs a parameter, a settings service and a selected target; without any one of them,
        // nothing changes.
        if (parameter is null || _settingsService is null || SelectedDiagnosticsTarget is not { } target)
        {
            return;
        }

        // Read once, so the mode checks and the values written below all come from the same
        // recommendation.
        var recommendation = _currentDiagnosticsRecommendation;
        var isSafe = parameter.ApplyMode == DiagnosticsRecommendationApplyMode.Safe;
        var button = GetMouseButton(target);
        switch (parameter.IssueKind)
        {
            // The mode picks the Safe or the aggressive range end. A wheel target, or no value for
            // that mode, fails the when clause and lands in default, which returns without any
            // reload.
            case DiagnosticsIssueKind.FalseDoubleClick when target != DiagnosticsTarget.Wheel &&
                (isSafe ? recommendation.DoubleClickRangeEndMilliseconds : recommendation.DoubleClickRangeAggressiveEndMilliseconds) is { } rangeEnd:
                StopDoubleClickCalibration(button, false);
                // Turns the filter on in manual mode. Safe takes the recommended start, or 0 when
                // there is none; Enhanced always starts at 0. Example: a Safe start of 12 and end
                // of 60 give 12 to 60, and an enhanced end of 80 gives 0 to 80.
                ApplyRecommendedButtonSettings(button, GetAppliedSettings(button) with
                {
                    IsEnabled = true,
                    IsAutomaticMode = false,
                    RangeStartMilliseconds = isSafe ? recommendation.DoubleClickRangeStartMilliseconds ?? 0 : 0,
                    RangeEndMilliseconds = rangeEnd
                });
                break;
            // Same pattern for hold drops: the mode picks the release timeout, and a wheel target
            // or a missing timeout lands in default.
            case DiagnosticsIssueKind.HoldDrop when target != DiagnosticsTarget.Wheel &&
                (isSafe ? recommendation.DragReleaseTimeoutMilliseconds : recommendation.DragReleaseTimeoutAggressiveMilliseconds) is { } releaseTimeout:
                StopDragCalibration(button, false);
                // Turns on the drag setting in manual mode with the chosen timeout; the with copy
                // keeps every other setting of the button.
                ApplyRecommendedButtonSettings(button, GetAppliedSettings(button) with
                {
                    IsDragFixEnabled = true,
                    IsDragAutomaticMode = false,
                    DragReleaseTimeoutMilliseconds = releaseTimeout
                });
                break;
            // Needs both range ends. The apply mode is not read, since the wheel kind only ever
            // gets the Safe button.
            case DiagnosticsIssueKind.ReverseWheel when
                recommendation is { WheelReverseRangeStartMilliseconds: { } start, WheelReverseRangeEndMilliseconds: { } end }:
                StopWheelReverseCalibration(false);
                // A manual reverse-scroll filter with the recommended range; the other wheel
                // settings are copied from the applied ones.
                var wheelSettings = _wheelState.Applied with
                {
                    IsReverseScrollFilterEnabled = true,
                    IsReverseScrollFilterAutomaticMode = false,
                    ReverseScrollRangeStartMilliseconds = start,
                    ReverseScrollRangeEndMilliseconds = end
                };
                PersistWheelSettings(wheelSettings);
                // The written value becomes both applied and draft, so any unsaved wheel draft
                // edits are replaced.
                _wheelState = new WheelEditorState { Applied = wheelSettings, Draft = wheelSettings };
                break;
            default:
                return;
        }

        // Reloads the editor from the drafts and re-raises the derived names. It then forces a
        // diagnostics refresh so the detail reflects the new settings.
        LoadSelectionFromDraft();
        RefreshSelectionDerivedState();
        RefreshDiagnosticsState(force: true);
    }

    private void ApplyRecommendedButtonSettings(MouseButton button, ButtonFilterSettings settings)
    {
        // Saves first, then copies the applied block the service returned into the draft. The
        // editor then shows exactly what was stored, and pending edits for this button are
        // dropped.
        PersistButtonSettings(button, settings);
        SetDraftSettings(button, GetAppliedSettings(button));
    }
}
