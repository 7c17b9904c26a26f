/*
 * Immutable log record of one processed mouse event, with its sequence number, filter decision,
 * block flag and drag settings for that event.
 */
using System;

namespace TordaTix.Abstractions.Models;

/// <summary>
/// Both interval values are nullable, so an entry can carry no interval.
/// </summary>
public sealed record ClickLogEntry(
    long SequenceNumber,
    DateTimeOffset RecordedAt,
    MouseInputEvent Event,
    FilterDecisionKind DecisionKind,
    bool WasBlocked,
    long? IntervalSinceLastUpMilliseconds,
    long? DisplayIntervalMilliseconds,
    bool IsDragFixEnabledForEvent,
    int DragActivationDelayMillisecondsForEvent);
