/*
 * Immutable set of click-processing counters: total events, allowed clicks, filtered false
 * double-clicks, real double-clicks, and drags.
 */
namespace TordaTix.Abstractions.Models;

public sealed record ClickAnalyticsSnapshot(
    int TotalProcessedEvents,
    int AllowedClickCount,
    int FilteredFalseDoubleClickCount,
    int RealDoubleClickCount,
    int CorrectedDragCount,
    int TotalDragCount);
