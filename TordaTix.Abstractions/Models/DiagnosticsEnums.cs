/*
 * Defines diagnostics targets, issue kinds, severity grades and trends; severity and trend both
 * start with NoData, so their default value is NoData.
 */
namespace TordaTix.Abstractions.Models;

public enum DiagnosticsTarget
{
    Left,
    Right,
    Middle,
    Wheel
}

public enum DiagnosticsIssueKind
{
    FalseDoubleClick,
    HoldDrop,
    ReverseWheel
}

public enum DiagnosticsSeverity
{
    NoData,
    Excellent,
    Good,
    Moderate,
    Poor,
    Critical
}

public enum DiagnosticsTrend
{
    NoData,
    Perfect,
    Stable,
    Improving,
    Worsening
}
