/*
 * Immutable verdict that the filter produces for one mouse event. The Allow and Block factories
 * differ only in the ShouldBlock value they fix, so callers pick one instead of passing the flag.
 * The optional values carry the measured intervals, the press duration, any deferred press or
 * release and the active button, and they stay null when unused.
 */
namespace TordaTix.Abstractions.Models;

/// <summary>
/// The filter's verdict on one event. A deferred press or release asks the hook to call the
/// filter again after its delay.
/// </summary>
public sealed record FilterDecision(
    MouseInputEvent Event,
    FilterDecisionKind Kind,
    bool ShouldBlock,
    long? IntervalSinceLastUpMilliseconds = null,
    long? DisplayIntervalMilliseconds = null,
    long? PressDurationMilliseconds = null,
    DeferredMouseButtonPress? DeferredPress = null,
    DeferredMouseButtonRelease? DeferredRelease = null,
    MouseButton? ActiveButton = null)
{
    /// <summary>
    /// Kind defaults to Ignored, so Allow(e) gives a plain pass-through with no timings. Block has
    /// no default kind, so every block must name its reason.
    /// </summary>
    public static FilterDecision Allow(
        MouseInputEvent mouseEvent,
        FilterDecisionKind kind = FilterDecisionKind.Ignored,
        long? intervalSinceLastUpMilliseconds = null,
        long? displayIntervalMilliseconds = null,
        long? pressDurationMilliseconds = null,
        DeferredMouseButtonPress? deferredPress = null,
        DeferredMouseButtonRelease? deferredRelease = null,
        MouseButton? activeButton = null)
    {
        // Arguments are positional and follow the record's order. A new parameter must go into the
        // same slot in both factories, or the values would land in the wrong fields.
        return new FilterDecision(mouseEvent, kind, false, intervalSinceLastUpMilliseconds, displayIntervalMilliseconds,
            pressDurationMilliseconds, deferredPress, deferredRelease, activeButton);
    }

    public static FilterDecision Block(
        MouseInputEvent mouseEvent,
        FilterDecisionKind kind,
        long? intervalSinceLastUpMilliseconds = null,
        long? displayIntervalMilliseconds = null,
        long? pressDurationMilliseconds = null,
        DeferredMouseButtonPress? deferredPress = null,
        DeferredMouseButtonRelease? deferredRelease = null,
        MouseButton? activeButton = null)
    {
        return new FilterDecision(mouseEvent, kind, true, intervalSinceLastUpMilliseconds, displayIntervalMilliseconds,
            pressDurationMilliseconds, deferredPress, deferredRelease, activeButton);
    }
}
