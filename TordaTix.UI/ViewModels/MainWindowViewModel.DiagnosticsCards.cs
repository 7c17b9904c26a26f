/*
 * Holds the display data for diagnostics chart cards. Each card owns collections of points, axis
 * marks and day labels, plus path data, and counts as empty when it has no points. The item types
 * keep plot coordinates and derive top-left positions from them, clamped so they never go below
 * zero.
 */
using System;
using System.Collections.ObjectModel;

namespace TordaTix.UI.ViewModels;

public sealed class DiagnosticsChartCardItemViewModel(
    string title,
    string emptyText)
{
    public string Title { get; } = title;

    public ObservableCollection<DiagnosticsChartAxisMarkItemViewModel> AxisMarks { get; } = [];

    public ObservableCollection<DiagnosticsChartPointItemViewModel> Points { get; } = [];

    public ObservableCollection<DiagnosticsChartDayLabelItemViewModel> DayLabels { get; } = [];

    public string EmptyText { get; set; } = emptyText;

    public string PathData { get; set; } = string.Empty;

    public bool HasPoints => Points.Count > 0;

    public bool IsEmpty => !HasPoints;
}

public sealed class DiagnosticsChartPointItemViewModel(
    double x,
    double y,
    string tooltip)
{
    public double X { get; } = x;

    public double Y { get; } = y;

    /// <summary>
    /// Shifts left by 12 and floors at 0, so X=5 gives Left 0 rather than -7; Top works the same
    /// way on Y.
    /// </summary>
    public double Left => Math.Max(0, X - 12);

    public double Top => Math.Max(0, Y - 12);

    public string Tooltip { get; } = tooltip;
}

public sealed class DiagnosticsChartAxisMarkItemViewModel(
    double y,
    string text)
{
    public double Y { get; } = y;

    public double LineTop => Math.Max(0, Y);

    /// <summary>
    /// Places the label 10 above the line, floored at 0, so a mark at Y=4 gets LabelTop 0.
    /// </summary>
    public double LabelTop => Math.Max(0, Y - 10);

    public string Text { get; } = text;
}

public sealed class DiagnosticsChartDayLabelItemViewModel(
    double x,
    string text,
    string tooltip)
{
    private const double LabelWidth = 24;
    private const double PlotWidth = 520;

    public double X { get; } = x;

    /// <summary>
    /// Keeps the label within 0..496 (520 minus 24); for example, X=515 gives 503, which clamps to
    /// 496, and X=6 gives 0.
    /// </summary>
    public double Left => Math.Clamp(X - 12, 0, PlotWidth - LabelWidth);

    public string Text { get; } = text;

    public string Tooltip { get; } = tooltip;
}
