/*
 * Per-target diagnostics state holding daily aggregates and a limit for each issue kind.
 */
using System.Collections.Generic;

namespace TordaTix.Abstractions.Models;

public sealed record DiagnosticsTargetState
{
    public DiagnosticsTarget Target { get; init; }
    /// <summary>
    /// Both collections start empty rather than null; init fixes only the reference, so their
    /// contents stay editable.
    /// </summary>
    public List<DiagnosticsDailyAggregate> DailyAggregates { get; init; } = new List<DiagnosticsDailyAggregate>();
    public Dictionary<DiagnosticsIssueKind, int> IssueCollectionLimits { get; init; } = new Dictionary<DiagnosticsIssueKind, int>();
}
