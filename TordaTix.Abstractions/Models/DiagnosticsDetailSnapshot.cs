/*
 * Immutable snapshot of one diagnostics target: severity, trend, primary issue and its percent,
 * observation dates, recommendation and per-issue details, stamped with when it was generated.
 */
namespace TordaTix.Abstractions.Models;

public sealed record DiagnosticsDetailSnapshot(
    DiagnosticsTarget Target,
    DiagnosticsSeverity Severity,
    DiagnosticsTrend Trend,
    DiagnosticsIssueKind? PrimaryIssueKind,
    double PrimaryErrorPercent,
    bool HasEnoughData,
    DateTimeOffset GeneratedAtUtc,
    DateOnly? FirstObservedOn,
    DateOnly? LastObservedOn,
    DateOnly? ResolvedOn,
    DiagnosticsRecommendation Recommendation,
    IReadOnlyList<DiagnosticsIssueSnapshot> Issues
);
