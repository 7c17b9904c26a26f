/*
 * Holds one mutable runtime record for each of the Left, Right and Middle buttons. The records are
 * created once and reused, so callers keep reading and writing the same object across events.
 * Callers fetch a record by button, list the ones currently marked down, and get the time since a
 * button's last release from its stored timestamp.
 */
using TordaTix.Abstractions.Models;

namespace TordaTix.Core.Filtering;

/// <summary>
/// Only Button is fixed. Every other field can be set freely, and nothing here checks one field
/// against another. The nullable timestamps start as null, meaning not yet set.
/// </summary>
internal sealed class ButtonRuntimeState
{
    public ButtonRuntimeState(MouseButton button)
    {
        Button = button;
    }

    public MouseButton Button { get; }
    public bool IsDown { get; set; }
    public bool IsDragProtected { get; set; }
    public bool HasReachedDragMovementThreshold { get; set; }
    public bool HasPendingSyntheticRelease { get; set; }
    public bool HasPendingSyntheticPress { get; set; }
    public long? PendingReleaseTimestampMilliseconds { get; set; }
    public FilterDecision? ExpiredPendingRelease { get; set; }
    public long? PendingSyntheticPressTimestampMilliseconds { get; set; }
    public long? PendingSyntheticPressIntervalSinceLastUpMilliseconds { get; set; }
    public int PendingSyntheticPressX { get; set; }
    public int PendingSyntheticPressY { get; set; }
    public long? PendingFalseClickUpTimestampMilliseconds { get; set; }
    public long? LastCompletedHoldUpTimestampMilliseconds { get; set; }
    public long? LastUpTimestampMilliseconds { get; set; }
    public long LastMoveTimestampMilliseconds { get; set; }
    public long InitialDownTimestampMilliseconds { get; set; }
    public long SegmentDownTimestampMilliseconds { get; set; }
    public int InitialDownX { get; set; }
    public int InitialDownY { get; set; }
}

public sealed class ButtonStateTracker
{
    /// <summary>
    /// The set of keys is fixed at construction, so Get for any other button, such as None or X,
    /// throws KeyNotFoundException from the indexer.
    /// </summary>
    private readonly Dictionary<MouseButton, ButtonRuntimeState> _states = new()
    {
        [MouseButton.Left] = new ButtonRuntimeState(MouseButton.Left),
        [MouseButton.Right] = new ButtonRuntimeState(MouseButton.Right),
        [MouseButton.Middle] = new ButtonRuntimeState(MouseButton.Middle)
    };

    internal ButtonRuntimeState Get(MouseButton button) => _states[button];

    /// <summary>
    /// The query is deferred, so IsDown is tested when the result is enumerated, not when this
    /// method is called.
    /// </summary>
    internal IEnumerable<ButtonRuntimeState> GetPressedButtons() => _states.Values.Where(state => state.IsDown);

    internal static long? GetIntervalSinceLastUp(ButtonRuntimeState state, long timestampMilliseconds)
    {
        // Returns null until a last-up time exists; otherwise it subtracts. For example, last up
        // at 1000 and now 1250 gives 250. An earlier timestamp gives a negative value, not null.
        return state.LastUpTimestampMilliseconds.HasValue ? timestampMilliseconds - state.LastUpTimestampMilliseconds.Value : null;
    }
}
