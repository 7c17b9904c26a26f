/*
 * Immutable per-day diagnostics tallies: button-down, hold-session and wheel-tick counts, each
 * paired with a count of one error kind and an int-to-int dictionary for that kind.
 */
namespace TordaTix.Abstractions.Models;

public sealed record DiagnosticsDailyAggregate
{
    public DateOnly Day { get; init; }

    public int ButtonDownCount { get; init; }

    public int FalseDoubleClickCount { get; init; }

    /// <summary>
    /// Each dictionary starts empty, so an object initializer may leave it out.
    /// </summary>
    public Dictionary<int, int> FalseDoubleClickIntervals { get; init; } = [];

    public int HoldSessionCount { get; init; }

    public int HoldDropCount { get; init; }

    public Dictionary<int, int> HoldDropIntervals { get; init; } = [];

    public int WheelTickCount { get; init; }

    public int ReverseWheelCount { get; init; }

    public Dictionary<int, int> ReverseWheelIntervals { get; init; } = [];
}
