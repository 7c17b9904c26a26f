using System.Text.Json;
using TordaTix.Abstractions.Models;

namespace TordaTix.UI.ViewModels;

/// <summary>
/// Equal whenever IssueKind and ApplyMode match, since records compare by value.
/// </summary>
public sealed record DiagnosticsRecommendationActionParameter(DiagnosticsIssueKind IssueKind,
    DiagnosticsRecommendationApplyMode ApplyMode);

/// <summary>
/// Safe applies the recommended value; Enhanced applies the more aggressive alternative.
/// </summary>
public enum DiagnosticsRecommendationApplyMode
{
    Safe,
    Enhanced
}

/// <summary>
/// The days a chart shows: the last week or month of data, or all of it. Week is the default.
/// </summary>
public enum DiagnosticsChartRange
{
    Week,
    Month,
    AllTime
}
