/*
 * Immutable per-day record for one issue kind, holding samples, errors and an error percent.
 */
namespace TordaTix.Abstractions.Models;

public sealed record DiagnosticsDailyPoint(
    DateOnly Day,
    DiagnosticsIssueKind IssueKind,
    int SampleCount,
    int ErrorCount,
    double ErrorPercent
);
