using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using TordaTix.Abstractions.Models;

namespace TordaTix.UI.ViewModels;

/// <summary>
/// One overview tile. The percent text is empty while the target has too little data.
/// </summary>
public sealed class DiagnosticsTileItemViewModel(
    DiagnosticsTarget target,
    string iconPathData,
    string label,
    string errorHeading,
    string errorPercentText,
    string analysisText,
    string severityLabel,
    IBrush severityBrush)
{
    public DiagnosticsTarget Target { get; } = target;

    public string IconPathData { get; } = iconPathData;

    public string Label { get; } = label;

    public string ErrorHeading { get; } = errorHeading;

    public string ErrorPercentText { get; } = errorPercentText;

    public bool HasErrorPercent => ErrorPercentText.Length > 0;

    public string AnalysisText { get; } = analysisText;

    public string SeverityLabel { get; } = severityLabel;

    public IBrush SeverityBrush { get; } = severityBrush;
}

/// <summary>
/// One issue card of the detail view, as bound by the window's group card. Key is the issue kind
/// the card's remove buttons pass back; an issue that does not apply to the target shows only its
/// text.
/// </summary>
public sealed partial class DiagnosticsIssueItemViewModel : ObservableObject
{
    public DiagnosticsIssueItemViewModel(
        DiagnosticsIssueKind key,
        string title,
        string intervalsHeader,
        string intervalsSummary,
        string warning,
        string primaryActionText,
        string secondaryActionText,
        string columnsHeader,
        IReadOnlyList<DiagnosticsIntervalColumnItemViewModel> columns,
        bool canApply,
        DiagnosticsRecommendationActionParameter? primaryApplyParameter,
        string primaryApplyText,
        DiagnosticsRecommendationActionParameter? secondaryApplyParameter,
        string secondaryApplyText,
        int limit,
        bool isApplicable)
    {
        Key = key;
        Title = title;
        IntervalsHeader = intervalsHeader;
        IntervalsSummary = intervalsSummary;
        Warning = warning;
        PrimaryActionText = primaryActionText;
        SecondaryActionText = secondaryActionText;
        ColumnsHeader = columnsHeader;
        Columns = columns;
        PrimaryApplyParameter = primaryApplyParameter;
        PrimaryApplyText = primaryApplyText;
        SecondaryApplyParameter = secondaryApplyParameter;
        SecondaryApplyText = secondaryApplyText;
        // Set on the field, so construction raises no change notification.
        _limit = limit;
        IsApplicable = isApplicable;
        CanApplyPrimary = canApply && primaryApplyParameter is not null;
        CanApplySecondary = canApply && secondaryApplyParameter is not null;
    }

    public DiagnosticsIssueKind Key { get; }

    public string Title { get; }

    public string IntervalsHeader { get; }

    public bool HasIntervalsHeader => IntervalsHeader.Length > 0;

    public string IntervalsSummary { get; }

    public bool HasIntervalsSummary => IntervalsSummary.Length > 0;

    public string Warning { get; }

    public bool HasWarning => Warning.Length > 0;

    public string ColumnsHeader { get; }

    public IReadOnlyList<DiagnosticsIntervalColumnItemViewModel> Columns { get; }

    public bool HasColumns => Columns.Count > 0;

    public string PrimaryActionText { get; }

    public bool IsPrimaryActionVisible => PrimaryActionText.Length > 0;

    public string SecondaryActionText { get; }

    public bool IsSecondaryActionVisible => SecondaryActionText.Length > 0;

    public DiagnosticsRecommendationActionParameter? PrimaryApplyParameter { get; }

    public string PrimaryApplyText { get; }

    public bool CanApplyPrimary { get; }

    public DiagnosticsRecommendationActionParameter? SecondaryApplyParameter { get; }

    public string SecondaryApplyText { get; }

    public bool CanApplySecondary { get; }

    public bool HasApplyActions => CanApplyPrimary || CanApplySecondary;

    public bool IsApplicable { get; }

    public bool CanRemove => IsApplicable;

    public bool IsLimitVisible => IsApplicable;

    public bool IsActionsVisible => IsApplicable && (IsPrimaryActionVisible || IsSecondaryActionVisible || HasApplyActions);

    /// <summary>
    /// The collection limit in milliseconds, edited in the card and handed to the view model's
    /// limit command.
    /// </summary>
    [ObservableProperty]
    private double _limit;

    [ObservableProperty]
    private bool _isRemoveConfirmationVisible;
}

/// <summary>
/// One column of interval counts, ten milliseconds wide.
/// </summary>
public sealed class DiagnosticsIntervalColumnItemViewModel(IReadOnlyList<DiagnosticsIntervalValueItemViewModel> values)
{
    public IReadOnlyList<DiagnosticsIntervalValueItemViewModel> Values { get; } = values;
}

public sealed class DiagnosticsIntervalValueItemViewModel(string text)
{
    public string Text { get; } = text;
}
