/*
 * Immutable record of diagnostics advice: whether it can be applied, which fixes to turn off, and
 * optional millisecond ranges and timeouts for clicks, drags and wheel input.
 */
namespace TordaTix.Abstractions.Models;

/// <summary>
/// Only the last parameter has a default, so positional calls may leave it out.
/// </summary>
public sealed record DiagnosticsRecommendation(
    bool CanApply,
    bool RecommendDisableDoubleClickFix,
    bool RecommendDisableDragFix,
    bool RecommendDisableWheelReverseFix,
    int? DoubleClickRangeStartMilliseconds,
    int? DoubleClickRangeEndMilliseconds,
    int? DragReleaseTimeoutMilliseconds,
    int? DragReleaseTimeoutAggressiveMilliseconds,
    int? WheelReverseRangeStartMilliseconds,
    int? WheelReverseRangeEndMilliseconds,
    int? DoubleClickRangeAggressiveEndMilliseconds = null
);
