/*
 * Immutable value that pairs a mouse button with a release delay in milliseconds.
 */
using TordaTix.Abstractions.Contracts;

namespace TordaTix.Abstractions.Models;

public sealed record DeferredMouseButtonRelease(MouseButton Button, int DelayMilliseconds);
