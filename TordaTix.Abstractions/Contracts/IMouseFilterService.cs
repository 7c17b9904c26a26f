/*
 * Declares turning each MouseInputEvent into a FilterDecision; deferred press and release calls
 * take a button and a millisecond timestamp and may return null.
 */
using TordaTix.Abstractions.Models;

namespace TordaTix.Abstractions.Contracts;

public interface IMouseFilterService
{
    FilterDecision ProcessEvent(MouseInputEvent mouseEvent);

    FilterDecision? ProcessDeferredPress(
        MouseButton button,
        long timestampMilliseconds);

    FilterDecision? ProcessDeferredRelease(
        MouseButton button,
        long timestampMilliseconds);
}
