namespace TordaTix.Abstractions.Models;

/// <summary>
/// One raw mouse event; moves and wheel ticks carry MouseButton.None.
/// </summary>
public sealed record MouseInputEvent(
    long TimestampMilliseconds,
    MouseAction Action,
    MouseButton Button,
    int X,
    int Y,
    int WheelDelta = 0);

/// <summary>
/// None is the default, for events with no button such as moves.
/// </summary>
public enum MouseButton
{
    None,
    Left,
    Right,
    Middle,
    Wheel,
    X
}

public enum MouseAction
{
    None,
    Down,
    Up,
    Move,
    Wheel
}

public enum WheelDirection
{
    None,
    Up,
    Down
}
