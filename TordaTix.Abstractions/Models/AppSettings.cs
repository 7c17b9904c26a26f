/*
 * Immutable filter configuration for one profile, built from init-only records, so a change is
 * made as a with-copy rather than by mutation. Every nested block starts from its own defaults, so
 * new AppSettings() is fully populated with no nulls. GetButtonSettings maps a button to the block
 * that applies to it.
 */
namespace TordaTix.Abstractions.Models;

/// <summary>
/// The filter settings of one profile: one block per button, the wheel and calibration.
/// </summary>
public sealed record AppSettings
{
    public ButtonFilterSettings LeftButton { get; init; } = new();

    public ButtonFilterSettings RightButton { get; init; } = new();

    public ButtonFilterSettings MiddleButton { get; init; } = new();

    public WheelFilterSettings Wheel { get; init; } = new();

    public CalibrationSettings Calibration { get; init; } = new();

    public int WindowsDoubleClickTimeMilliseconds { get; init; } = 500;

    public int LogCapacity { get; init; } = 200;

    /// <summary>
    /// Buttons without a block of their own (None, Wheel, X) read the left button's block.
    /// </summary>
    public ButtonFilterSettings GetButtonSettings(MouseButton button)
    {
        // A button added later without its own arm here falls to the discard arm and silently
        // shares LeftButton's block; for example, a lookup for MouseButton.Wheel returns
        // LeftButton.
        return button switch
        {
            MouseButton.Right => RightButton,
            MouseButton.Middle => MiddleButton,
            _ => LeftButton
        };
    }
}

public sealed record ButtonFilterSettings
{
    public bool IsEnabled { get; init; } = true;

    public bool IsAutomaticMode { get; init; }

    /// <summary>
    /// By default the range runs from 0 to 50 ms. Nothing in this record makes the start stay at or
    /// below the end.
    /// </summary>
    public int RangeStartMilliseconds { get; init; }

    public int RangeEndMilliseconds { get; init; } = 50;

    public int PressRestoreThresholdMilliseconds { get; init; } = 150;

    public bool IsDragFixEnabled { get; init; } = true;

    public bool IsDragAutomaticMode { get; init; }

    public int DragActivationDelayMilliseconds { get; init; } = 300;

    public int DragReleaseTimeoutMilliseconds { get; init; } = 50;

    public int DragMovementThresholdPixels { get; init; } = 5;
}

/// <summary>
/// Holds two separate wheel filters, each with an enable flag, an automatic flag and a start and
/// end range. Both ranges default to 0 to 15 ms.
/// </summary>
public sealed record WheelFilterSettings
{
    public bool IsExtraTickFilterEnabled { get; init; } = true;

    public bool IsExtraTickFilterAutomaticMode { get; init; }

    public int ExtraTickRangeStartMilliseconds { get; init; }

    public int ExtraTickRangeEndMilliseconds { get; init; } = 15;

    public bool IsReverseScrollFilterEnabled { get; init; } = true;

    public bool IsReverseScrollFilterAutomaticMode { get; init; }

    public int ReverseScrollRangeStartMilliseconds { get; init; }

    public int ReverseScrollRangeEndMilliseconds { get; init; } = 15;
}
