/*
 * Drag fix settings; an instance built without initializers gets the default set on each property.
 */
namespace TordaTix.Abstractions.Models;

public sealed record DragFixSettings
{
    public bool IsEnabled { get; init; } = true;
    public int ActivationDelayMilliseconds { get; init; } = 300;
    public int ReleaseTimeoutMilliseconds { get; init; } = 50;
    public int MovementThresholdPixels { get; init; } = 5;
}
