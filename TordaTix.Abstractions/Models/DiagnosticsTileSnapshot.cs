/*
 * Immutable snapshot of one target's tile: severity, trend, optional main issue, error share,
 * sample count and update time.
 */
using System;

namespace TordaTix.Abstractions.Models;

public sealed record DiagnosticsTileSnapshot(
    DiagnosticsTarget Target,
    DiagnosticsSeverity Severity,
    DiagnosticsTrend Trend,
    DiagnosticsIssueKind? PrimaryIssueKind,
    double ErrorPercent,
    int AnalysisSampleCount,
    int ErrorLimitMilliseconds,
    bool HasEnoughData,
    DateTimeOffset LastUpdatedAtUtc
);
