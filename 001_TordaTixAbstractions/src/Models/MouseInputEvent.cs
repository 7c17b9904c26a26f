namespace TordaTix.Abstractions.Models;

/// <summary>
/// None is the default, for events with no button such as moves.
/// </summary>
public enum MouseButton
{
    None,
    Left,
    Right,
    Middle,
    Wheel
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
