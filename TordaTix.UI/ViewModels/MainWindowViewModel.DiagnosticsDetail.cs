/*
 * Turns a DiagnosticsDetailSnapshot into the text and chart view models of the main window's
 * diagnostics detail view. PopulateDiagnosticsSummary fills the summary label and value pairs.
 * PopulateDiagnosticsChart rebuilds DiagnosticsCharts with one card per charted issue kind, and
 * each card is scaled to its own error percentages. BuildDiagnosticsIssueItem assembles each
 * issue's observation text, recommendations and interval columns. Several paths read the current
 * button settings through _settingsService, and whether drag fix is enabled decides if hold-drop
 * data is summarised, charted or replaced by a disabled notice. Text shown to the user is
 * formatted with UiCulture, while chart path coordinates use the invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TordaTix.Abstractions.Contracts;
using TordaTix.Abstractions.Models;

namespace TordaTix.UI.ViewModels;

public partial class MainWindowViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Takes the first issue of each kind and fills four label and value pairs. The wheel path and
    /// the button path clear different pairs, so any slot they leave unused is set to string.Empty
    /// rather than keeping a value from an earlier target.
    /// </summary>
    private void PopulateDiagnosticsSummary(DiagnosticsDetailSnapshot detail)
    {
        var clickIssue = detail.Issues.FirstOrDefault(issue => issue.IssueKind == DiagnosticsIssueKind.FalseDoubleClick);
        var releaseIssue = detail.Issues.FirstOrDefault(issue => issue.IssueKind == DiagnosticsIssueKind.HoldDrop);
        var wheelIssue = detail.Issues.FirstOrDefault(issue => issue.IssueKind == DiagnosticsIssueKind.ReverseWheel);


        // A Wheel target with no ReverseWheel issue does not return here, so it falls through to
        // the button path with every count at zero.
        if (detail.Target == DiagnosticsTarget.Wheel && wheelIssue is not null)
        {
            DiagnosticsSummaryPrimaryLabel = Text("DiagnosticsSummaryTicks");
            DiagnosticsSummaryPrimaryValue = wheelIssue.SampleCount.ToString(UiCulture);

            DiagnosticsSummarySecondaryLabel = Text("DiagnosticsSummaryReverseTicks");
            DiagnosticsSummarySecondaryValue = BuildDiagnosticsCountPercentageText(
                wheelIssue.ErrorCount,
                wheelIssue.SampleCount);

            DiagnosticsSummaryTertiaryLabel = string.Empty;
            DiagnosticsSummaryTertiaryValue = string.Empty;
            DiagnosticsSummaryPercentLabel = string.Empty;
            DiagnosticsSummaryPercentValue = string.Empty;
            return;
        }


        var clickCount = clickIssue?.SampleCount ?? 0;
        var holdCount = releaseIssue?.SampleCount ?? 0;
        var falseClicks = clickIssue?.ErrorCount ?? 0;
        var releaseDrops = releaseIssue?.ErrorCount ?? 0;
        // If _settingsService is null, the whole null-conditional chain yields null and
        // holdEnabled becomes false. That hides the hold count and the hold-drop value.
        var holdEnabled = _settingsService?.GetCurrent()
                .GetButtonSettings(GetMouseButton(detail.Target))
                .IsDragFixEnabled ?? false;

        DiagnosticsSummaryPrimaryLabel = holdEnabled
            ? Text("DiagnosticsSummaryClicksHolds")
            : Text("DiagnosticsSummaryClicks");

        // With hold tracking on, 120 clicks and 15 holds show as "120/15". With it off, only "120"
        // is shown.
        DiagnosticsSummaryPrimaryValue = holdEnabled
            ? $"{clickCount.ToString(UiCulture)}/{holdCount.ToString(UiCulture)}"
            : clickCount.ToString(UiCulture);


        DiagnosticsSummarySecondaryLabel = Text("DiagnosticsSummaryFalseDoubles");
        DiagnosticsSummarySecondaryValue = BuildDiagnosticsCountPercentageText(
            falseClicks,
            clickCount);

        DiagnosticsSummaryTertiaryLabel = Text("DiagnosticsSummaryHoldDrops");
        // The hold-drop label is set even when hold tracking is off, but its value is then empty.
        DiagnosticsSummaryTertiaryValue = holdEnabled
            ? BuildDiagnosticsCountPercentageText(releaseDrops, holdCount)
            : string.Empty;

        DiagnosticsSummaryPercentLabel = string.Empty;
        DiagnosticsSummaryPercentValue = string.Empty;
    }

    /// <summary>
    /// Formats a count with its share of the samples as "count(percent%)", with no space and two
    /// decimals in UiCulture. For 3 errors in 7 samples, 300/7 = 42.857… rounds to 42.86 and gives
    /// "3(42.86%)". A sample count of zero or less gives 0.00% instead of dividing.
    /// </summary>
    private string BuildDiagnosticsCountPercentageText(
        int errorCount,
        int sampleCount)
    {
        var percentage = sampleCount <= 0
            ? 0
            : Math.Round(errorCount * 100d / sampleCount, 2, MidpointRounding.AwayFromZero);

        return $"{errorCount.ToString(UiCulture)}" +
               $"({percentage.ToString("0.00", UiCulture)}%)";
    }

    /// <summary>
    /// Picks the ticks or presses format by target and inserts the sample count, which is already
    /// formatted as a UiCulture string.
    /// </summary>
    private string BuildDiagnosticsTileAnalysisText(DiagnosticsTileSnapshot tile)
    {
        var resourceKey = tile.Target == DiagnosticsTarget.Wheel
            ? "DiagnosticsTileAnalysisTicksFormat"
            : "DiagnosticsTileAnalysisPressesFormat";

        return string.Format(
            UiCulture,
            Text(resourceKey),
            tile.AnalysisSampleCount.ToString(UiCulture));
    }

    private string BuildDiagnosticsTileErrorHeadingText(DiagnosticsTileSnapshot tile)
    {
        return BuildDiagnosticsTileErrorHeadingText(tile.ErrorLimitMilliseconds);
    }

    /// <summary>
    /// Only the ru-RU language gets a heading that includes the millisecond limit. Every other
    /// language gets the generic error-count label, and the limit is ignored.
    /// </summary>
    private string BuildDiagnosticsTileErrorHeadingText(int errorLimitMilliseconds)
    {
        if (SelectedLanguageCode == "ru-RU")
        {
            return string.Format(
                UiCulture,
                Text("DiagnosticsPotentialErrorsLimitFormat"),
                errorLimitMilliseconds);
        }

        return Text("DiagnosticsPotentialErrorCountLabel");
    }

    /// <summary>
    /// Clears and refills DiagnosticsCharts, then raises HasDiagnosticsCharts so bindings re-read
    /// it after the collection changes. A missing settings service makes drag fix count as off for
    /// mouse buttons.
    /// </summary>
    private void PopulateDiagnosticsChart(DiagnosticsDetailSnapshot detail)
    {
        DiagnosticsCharts.Clear();
        var isDragFixEnabled = detail.Target == DiagnosticsTarget.Wheel ||
                               _settingsService?.GetCurrent()
                                   .GetButtonSettings(GetMouseButton(detail.Target))
                                   .IsDragFixEnabled == true;
        // Wheel charts only reverse ticks. Buttons chart false double clicks, and hold drops are
        // added second only when drag fix is on.
        var issueKinds = detail.Target == DiagnosticsTarget.Wheel
            ? new[] { DiagnosticsIssueKind.ReverseWheel }
            : isDragFixEnabled
                ? new[]
                {
                    DiagnosticsIssueKind.FalseDoubleClick,
                    DiagnosticsIssueKind.HoldDrop
                }
                : new[] { DiagnosticsIssueKind.FalseDoubleClick };
        foreach (var issueKind in issueKinds)
        {
            // When the snapshot has no issue of this kind, null is passed and the card keeps its
            // no-data text.
            var issue = detail.Issues.FirstOrDefault(issue => issue.IssueKind == issueKind);
            DiagnosticsCharts.Add(BuildDiagnosticsChartCard(
                GetDiagnosticsChartHeading(issueKind),
                issue,
                issueKind));
        }

        OnPropertyChanged(nameof(HasDiagnosticsCharts));
    }

    /// <summary>
    /// The card starts with DiagnosticsNoDataText as its empty text. That text is cleared only
    /// after at least one point is plotted, so every early return yields a no-data card.
    /// </summary>
    private DiagnosticsChartCardItemViewModel BuildDiagnosticsChartCard(
        string title,
        DiagnosticsIssueSnapshot? issue,
        DiagnosticsIssueKind issueKind)
    {
        var card = new DiagnosticsChartCardItemViewModel(title, DiagnosticsNoDataText);
        var dailyPoints = issue?.DailyPoints;
        if (dailyPoints is null || dailyPoints.Count == 0)
        {
            return card;
        }


        // Дата для фильтра "За неделю" и "За месяц" в последним днем периода.
        var endDay = dailyPoints.Max(point => point.Day);
        DiagnosticsDailyPoint[] points;
        // Any range not handled below gives an empty point set and therefore a no-data card.
        switch (SelectedDiagnosticsChartRange)
        {
            case DiagnosticsChartRange.Week:
                // If the latest day is D, the week covers D-6 through D inclusive, keeping only
                // days with samples.
                points = BuildDiagnosticsChartRangePoints(dailyPoints, endDay, 7);
                break;

            case DiagnosticsChartRange.Month:
                points = BuildDiagnosticsChartRangePoints(dailyPoints, endDay, 30);
                break;

            // Диапазон за всё время охватывает полную историю, но не показывает
            // дни с отсутствием анализируемых событий.
            case DiagnosticsChartRange.AllTime:
                points = dailyPoints
                    .Where(point => point.SampleCount > 0)
                    .ToArray();
                break;

            default:
                points = [];
                break;
        }

        // Ranges filter out days with zero samples, so a history with no samples at all ends here
        // as no data.
        if (points.Length == 0)
        {
            return card;
        }

        // Axis bounds and step come from the lowest and highest daily ErrorPercent among the
        // selected points only.
        var (minValue, maxValue, step) = BuildDiagnosticsChartAxis(
            points.Min(point => point.ErrorPercent),
            points.Max(point => point.ErrorPercent));

        const double plotLeft = DiagnosticsChartPadding;
        const double plotTop = DiagnosticsChartPadding;
        const double plotWidth = 492;
        const double plotHeight = 116;
        // With 5 points, xStep is 492/4 = 123, so points sit 123 units apart. A single point gets
        // 0 here and is centred further down.
        var xStep = points.Length == 1 ? 0 : plotWidth / (points.Length - 1);
        // Keeps at most about eight day labels. For 30 points, ceil(30/8) = 4, so labels go at
        // indexes 0, 4, 8 … 28, plus the last index 29.
        var ticksPerLabel = Math.Max(1, (int)Math.Ceiling(points.Length / 8d));
        // The floor of 0.0001 prevents division by zero when every point has the same error
        // percent and the axis bounds are equal.
        var range = Math.Max(0.0001, maxValue - minValue);
        // Observations are keyed by Day for tooltip lookup. Two observations for the same Day
        // would make ToDictionary throw.
        var dailyObservations = issue?.DailyObservations.ToDictionary(observation => observation.Day) ?? [];

        // Шкала строится от предварительно округлённого максимума вниз к округлённому
        // минимуму, чтобы все точки попадали в рабочую область графика.
        for (var value = maxValue; value >= minValue - step / 2; value -= step)
        {
            // Repeated subtraction of step can drift just past minValue, so each value is clamped.
            // For min 0, max 10 and step 2.5, the marks come out at 10, 7.5, 5, 2.5 and 0, with 0
            // at the bottom edge (plotTop + plotHeight) and 10 at plotTop.
            var clampedValue = Math.Clamp(value, minValue, maxValue);
            var y = plotTop + plotHeight - ((clampedValue - minValue) / range * plotHeight);
            var label = $"{FormatDiagnosticsAxisValue(clampedValue)}%";
            card.AxisMarks.Add(new DiagnosticsChartAxisMarkItemViewModel(y, label));


            // Проверка нужна, чтобы уменьшить эффект погрешности
            if (clampedValue <= minValue)
            {
                // Stopping at the first mark that reaches the minimum keeps the bottom label from
                // being added twice.
                break;
            }
        }

        var pathSegments = new List<string>(points.Length);
        for (var index = 0; index < points.Length; index++)
        {
            var point = points[index];
            // X depends on a point's index, not its date. Days removed for having no samples leave
            // no gap, and the remaining days are spread evenly across plotWidth.
            var x = points.Length == 1
                ? plotLeft + (plotWidth / 2)
                : plotLeft + (xStep * index);
            // Uses the same mapping as the axis marks, so a point lines up with the mark of equal
            // percent.
            var y = plotTop + plotHeight - ((point.ErrorPercent - minValue) / range * plotHeight);
            // For a day with no observation, observation keeps its default value, and the tooltip
            // is built from that.
            dailyObservations.TryGetValue(point.Day, out var observation);
            var tooltip = BuildDiagnosticsChartTooltip(point, issueKind, observation);
            card.Points.Add(new DiagnosticsChartPointItemViewModel(x, y, tooltip));

            // The first and last days are always labelled, whatever ticksPerLabel is.
            if (index == 0 || index == points.Length - 1 || index % ticksPerLabel == 0)
            {
                var label = point.Day.ToString("dd", UiCulture);
                card.DayLabels.Add(new DiagnosticsChartDayLabelItemViewModel(x, label, tooltip));
            }

            // Builds path markup as "M x y" for the first point and " L x y" for each later point,
            // for example "M 10 20 L 133 55.5". The invariant culture keeps the decimal separator
            // a dot whatever the UI language is.
            pathSegments.Add(
                $"{(index == 0 ? "M " : " L ")}" +
                $"{x.ToString("0.##", CultureInfo.InvariantCulture)} " +
                y.ToString("0.##", CultureInfo.InvariantCulture));
        }

        // A single point has no line, only its marker and day label.
        card.PathData = points.Length > 1
            ? string.Join(string.Empty, pathSegments)
            : string.Empty;
        card.EmptyText = string.Empty;
        return card;
    }

    /// <summary>
    /// Keeps the points from startDay through endDay inclusive that have at least one sample. For
    /// rangeDays 30 that is endDay and the 29 days before it, and the result can hold fewer than
    /// rangeDays points.
    /// </summary>
    private static DiagnosticsDailyPoint[] BuildDiagnosticsChartRangePoints(
        IReadOnlyList<DiagnosticsDailyPoint> dailyPoints,
        DateOnly endDay,
        int rangeDays)
    {
        // Диапазоны графиков расширяются относительно последнего доступного дня,
        // а не календарного "сегодня".
        var startDay = endDay.AddDays(-(rangeDays - 1));
        return dailyPoints
            .Where(point => point.Day >= startDay && point.Day <= endDay)
            .Where(point => point.SampleCount > 0)
            .ToArray();
    }

    /// <summary>
    /// Wraps a bare daily point list in an issue snapshot with zero counts, empty intervals and
    /// observations, and the upper bound from _timingOptions, so the main card builder can chart
    /// it. A null list passes a null issue and yields a no-data card. With no observations,
    /// tooltips never find one for their day.
    /// </summary>
    private DiagnosticsChartCardItemViewModel BuildDiagnosticsChartCard(
        string title,
        IReadOnlyList<DiagnosticsDailyPoint>? dailyPoints,
        DiagnosticsIssueKind issueKind)
    {
        return BuildDiagnosticsChartCard(
            title,
            dailyPoints is null
                ? null
                : new DiagnosticsIssueSnapshot(
                    issueKind,
                    0,
                    0,
                    0,
                    false,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    _timingOptions.DiagnosticsIssueUpperBoundMilliseconds,
                    [],
                    new Dictionary<int, int>(),
                    [],
                    [],
                    dailyPoints),
            issueKind);
    }

    /// <summary>
    /// For a HoldDrop issue, when a mouse button is selected and its drag fix is not confirmed on,
    /// the item shows the disabled notice instead. A missing settings service counts as not on,
    /// because null != true. That item has no columns, no actions, 50 in place of the collection
    /// limit, and false as its final flag. With no target selected, the full item is built.
    /// </summary>
    private DiagnosticsIssueItemViewModel BuildDiagnosticsIssueItem(
        DiagnosticsIssueSnapshot issue,
        DiagnosticsRecommendation recommendation)
    {
        // HoldRelease для мыши без включенного перетаска всё равно приходит в расчёт,
        // но в UI это подаётся как вкладка неприменимости, а не как система рекомендаций.
        if (issue.IssueKind == DiagnosticsIssueKind.HoldDrop &&
            SelectedDiagnosticsTarget is { } target &&
            target != DiagnosticsTarget.Wheel &&
            _settingsService?.GetCurrent()
                .GetButtonSettings(GetMouseButton(target))
                .IsDragFixEnabled != true)
        {
            return new DiagnosticsIssueItemViewModel(
                issue.IssueKind,
                GetDiagnosticsIssueLabel(issue.IssueKind),
                string.Empty,
                Text("DiagnosticsHoldTrackingDisabled"),
                string.Empty,
                string.Empty,
                string.Empty,
                GetDiagnosticsIntervalColumnsLabel(issue.IssueKind),
                [],
                false,
                null,
                string.Empty,
                null,
                string.Empty,
                50,
                false);
        }

        var (startText, endText) = BuildDiagnosticsIssueRecommendationText(issue, recommendation);
        var (primaryAction, primaryLabel, aggressiveAction, aggressiveLabel) =
            BuildDiagnosticsRecommendationButtons(issue, recommendation);

        // The full item takes the issue's own collection limit and true as its final flag.
        return new DiagnosticsIssueItemViewModel(
            issue.IssueKind,
            GetDiagnosticsIssueLabel(issue.IssueKind),
            BuildDiagnosticsIssueObservationHeaderText(issue),
            BuildDiagnosticsIssueObservationText(issue),
            BuildDiagnosticsIssueWarningText(issue),
            startText,
            endText,
            GetDiagnosticsIntervalColumnsLabel(issue.IssueKind),
            BuildDiagnosticsIntervalColumns(issue),
            CanApplyDiagnosticsIssueRecommendation(issue.IssueKind, recommendation),
            primaryAction,
            primaryLabel,
            aggressiveAction,
            aggressiveLabel,
            issue.CollectionLimitMilliseconds,
            true);
    }

    /// <summary>
    /// Returns the no-data text without enough data and the perfect text when there are no errors.
    /// Otherwise it writes one line per day, listing only intervals not already shown. If day one
    /// has 40 and 55 and day two has 55 and 70, day two lists only 70. Days whose intervals were
    /// all seen earlier produce no line.
    /// </summary>
    private string BuildDiagnosticsIssueObservationText(DiagnosticsIssueSnapshot issue)
    {
        if (!issue.HasEnoughData)
        {
            return DiagnosticsNoDataText;
        }

        if (issue.ErrorCount == 0)
        {
            return Text("DiagnosticsObservationPerfect");
        }

        var lines = new List<string>();
        // Один и тот же интервал может встречаться в разных днях; он показывается
        // только один раз, в первом дне, где встретился.
        var seenIntervals = new HashSet<int>();
        foreach (var observation in issue.DailyObservations)
        {
            if (observation.Intervals.Count == 0)
            {
                continue;
            }

            // HashSet.Add is true only the first time a value appears, so repeats within a day are
            // dropped too. ToArray runs the filter at once, so the set is updated before the next
            // day is checked.
            var uniqueIntervals = observation.Intervals
                .Where(interval => seenIntervals.Add(interval))
                .ToArray();
            if (uniqueIntervals.Length == 0)
            {
                continue;
            }

            var intervals = string.Join(", ", uniqueIntervals.Select(FormatDiagnosticsInterval));
            // The day prints as the day number and full month name in UiCulture, followed by the
            // comma-separated intervals.
            lines.Add(string.Format(
                UiCulture,
                GetDiagnosticsObservationPerDayFormat(issue.IssueKind),
                observation.Day.ToDateTime(TimeOnly.MinValue).ToString("d MMMM", UiCulture),
                intervals));
        }

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// The header appears only when the observation text would list intervals: enough data, at
    /// least one error, and at least one day with intervals.
    /// </summary>
    private string BuildDiagnosticsIssueObservationHeaderText(DiagnosticsIssueSnapshot issue)
    {
        if (!issue.HasEnoughData || issue.ErrorCount == 0 ||
            !issue.DailyObservations.Any(observation => observation.Intervals.Count > 0))
        {
            return string.Empty;
        }

        return GetDiagnosticsObservationHeader(issue.IssueKind);
    }

    /// <summary>
    /// Only hold drops carry a warning, and only when the issue reports intervals that may be false
    /// positives.
    /// </summary>
    private string BuildDiagnosticsIssueWarningText(DiagnosticsIssueSnapshot issue)
    {
        if (issue.IssueKind != DiagnosticsIssueKind.HoldDrop ||
            issue.PotentialFalsePositiveIntervals.Count == 0)
        {
            return string.Empty;
        }

        var intervals = string.Join(", ", issue.PotentialFalsePositiveIntervals.Select(FormatDiagnosticsInterval));
        return string.Format(
            UiCulture,
            Text("DiagnosticsObservationPotentialBounceFormat"),
            intervals);
    }

    /// <summary>
    /// Double-click and wheel recommendations need both start and end values, and without them they
    /// fall through to empty text. Hold drops are always handled, because their text has its own
    /// fallbacks.
    /// </summary>
    private (string Start, string End) BuildDiagnosticsIssueRecommendationText(
        DiagnosticsIssueSnapshot issue,
        DiagnosticsRecommendation recommendation)
    {
        if (!issue.HasEnoughData)
        {
            return (string.Empty, string.Empty);
        }

        if (issue.ErrorCount == 0)
        {
            return (string.Empty, string.Empty);
        }

        switch (issue.IssueKind)
        {
            case DiagnosticsIssueKind.FalseDoubleClick
                when issue.RecommendedStartMilliseconds is not null &&
                     issue.RecommendedEndMilliseconds is not null:
                return BuildDiagnosticsDoubleClickRecommendationText(issue);
            case DiagnosticsIssueKind.ReverseWheel
                when issue.RecommendedStartMilliseconds is not null &&
                     issue.RecommendedEndMilliseconds is not null:
                return (string.Format(
                    UiCulture,
                    Text("DiagnosticsWheelRecommendationFormat"),
                    issue.RecommendedStartMilliseconds.Value,
                    issue.RecommendedEndMilliseconds.Value), string.Empty);
            case DiagnosticsIssueKind.HoldDrop:
                return BuildDiagnosticsHoldRecommendationText(issue, recommendation);
        }

        return (string.Empty, string.Empty);
    }

    private (string Start, string End) BuildDiagnosticsHoldRecommendationText(
        DiagnosticsIssueSnapshot issue,
        DiagnosticsRecommendation recommendation)
    {
        // Without a safer value, the start text says the safe recommendation does not apply,
        // instead of being blank.
        var startText = issue.RecommendedValueMilliseconds is { } saferValue
            ? string.Format(
                UiCulture,
                Text("DiagnosticsHoldRecommendationSafeFormat"),
                saferValue)
            : Text("DiagnosticsHoldRecommendationSafeNotApply");

        // The aggressive value comes from the issue first, then from the recommendation's
        // aggressive timeout, then from its regular timeout. If all three are null, the end text
        // is empty.
        var aggressiveValue = issue.AggressiveRecommendedValueMilliseconds
            ?? recommendation.DragReleaseTimeoutAggressiveMilliseconds
            ?? recommendation.DragReleaseTimeoutMilliseconds;
        var endText = aggressiveValue is not null
            ? string.Format(
                UiCulture,
                Text("DiagnosticsHoldRecommendationAggressiveFormat"),
                aggressiveValue.Value)
            : string.Empty;

        return (startText, endText);
    }

    private (string Start, string End) BuildDiagnosticsDoubleClickRecommendationText(
        DiagnosticsIssueSnapshot issue)
    {
        // The caller's guard ensures RecommendedEndMilliseconds is not null, so safeValue always
        // has a value on this path.
        var safeValue = issue.RecommendedValueMilliseconds
            ?? issue.RecommendedEndMilliseconds;
        var aggressiveValue = issue.AggressiveRecommendedValueMilliseconds;
        // With no aggressive value, the single value uses the "recommended" wording instead of
        // "safe", since there is nothing to contrast it with.
        var startText = safeValue is not null
            ? string.Format(
                UiCulture,
                aggressiveValue is null
                    ? Text("DiagnosticsDoubleClickRecommendationRecommendedFormat")
                    : Text("DiagnosticsDoubleClickRecommendationSafeFormat"),
                safeValue.Value)
            : string.Empty;
        var endText = aggressiveValue is not null
            ? string.Format(
                UiCulture,
                Text("DiagnosticsDoubleClickRecommendationAggressiveFormat"),
                aggressiveValue.Value)
            : string.Empty;

        return (startText, endText);
    }

    /// <summary>
    /// Sorts interval keys ascending and splits them into columns by tens using integer division.
    /// Keys 3, 8, 12, 19 and 25 become the columns [3, 8], [12, 19] and [25]. Each entry reads as
    /// the formatted interval, " - ", and its count.
    /// </summary>
    private IReadOnlyList<DiagnosticsIntervalColumnItemViewModel> BuildDiagnosticsIntervalColumns(
        DiagnosticsIssueSnapshot issue)
    {
        if (issue.IntervalCounts.Count == 0)
        {
            return [];
        }

        return issue.IntervalCounts
            .OrderBy(pair => pair.Key)
            .GroupBy(pair => pair.Key / 10)
            .Select(group => new DiagnosticsIntervalColumnItemViewModel(
                group.Select(pair => new DiagnosticsIntervalValueItemViewModel(
                        FormatDiagnosticsInterval(pair.Key) + " - " + pair.Value.ToString(UiCulture)))
                    .ToArray()))
            .ToArray();
    }

    /// <summary>
    /// Every issue kind gets the same label, and issueKind is not used.
    /// </summary>
    private string GetDiagnosticsIntervalColumnsLabel(DiagnosticsIssueKind issueKind)
    {
        return Text("DiagnosticsPotentialErrorCountLabel");
    }

    /// <summary>
    /// Kinds not listed fall back to the generic intervals format.
    /// </summary>
    private string GetDiagnosticsObservationPerDayFormat(DiagnosticsIssueKind issueKind)
    {
        return issueKind switch
        {
            DiagnosticsIssueKind.FalseDoubleClick => Text("DiagnosticsObservationBouncePerDayFormat"),
            DiagnosticsIssueKind.HoldDrop => Text("DiagnosticsObservationHoldPerDayFormat"),
            DiagnosticsIssueKind.ReverseWheel => Text("DiagnosticsObservationWheelPerDayFormat"),
            _ => Text("DiagnosticsObservationIntervalsFormat")
        };
    }

    /// <summary>
    /// Kinds not listed reuse the generic intervals format string as their header.
    /// </summary>
    private string GetDiagnosticsObservationHeader(DiagnosticsIssueKind issueKind)
    {
        return issueKind switch
        {
            DiagnosticsIssueKind.FalseDoubleClick => Text("DiagnosticsObservationBounceHeader"),
            DiagnosticsIssueKind.HoldDrop => Text("DiagnosticsObservationHoldHeader"),
            DiagnosticsIssueKind.ReverseWheel => Text("DiagnosticsObservationWheelHeader"),
            _ => Text("DiagnosticsObservationIntervalsFormat")
        };
    }

    /// <summary>
    /// The value is followed directly by the localized compact millisecond suffix, with no space
    /// between them.
    /// </summary>
    private string FormatDiagnosticsInterval(int value)
    {
        return $"{value}{Text("MillisecondsCompact")}";
    }
}
