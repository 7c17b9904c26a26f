/*
 * Immutable pairing of a mouse button with a press delay in milliseconds.
 */
namespace TordaTix.Abstractions.Models;

public sealed record DeferredMouseButtonPress(
    MouseButton Button,
    int DelayMilliseconds);
