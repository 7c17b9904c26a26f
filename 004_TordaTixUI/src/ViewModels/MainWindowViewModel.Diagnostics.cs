using System.Text.Json;
using TordaTix.Abstractions.Models;
using TordaTix.Core.FileInspection;

namespace TordaTix.UI.ViewModels;

/// <summary>
/// Equal whenever IssueKind and ApplyMode match, since records compare by value.
/// </summary>
public sealed record DiagnosticsRecommendationActionParameter(DiagnosticsIssueKind IssueKind,
    DiagnosticsRecommendationApplyMode ApplyMode);
