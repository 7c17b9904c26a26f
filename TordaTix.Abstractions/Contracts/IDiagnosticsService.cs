/*
 * Declares feeding FilterDecision events with their UTC observation time into diagnostics, reading
 * overview and per-target detail snapshots, and clearing whole targets or single issues.
 * Collection limits are set per target and issue kind, in milliseconds, and both snapshot reads
 * default forceRefresh to false.
 */
using TordaTix.Abstractions.Models;

namespace TordaTix.Abstractions.Contracts;

public interface IDiagnosticsService
{
    void RegisterEvent(
        FilterDecision decision,
        DateTimeOffset observedAtUtc);

    DiagnosticsOverviewSnapshot GetOverviewSnapshot(bool forceRefresh = false);

    DiagnosticsDetailSnapshot GetDetailSnapshot(
        DiagnosticsTarget target,
        bool forceRefresh = false);

    void ClearTarget(DiagnosticsTarget target);

    void ClearIssue(
        DiagnosticsTarget target,
        DiagnosticsIssueKind issueKind);

    void SetIssueCollectionLimit(
        DiagnosticsTarget target,
        DiagnosticsIssueKind issueKind,
        int limitMilliseconds);
}
