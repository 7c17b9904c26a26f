/*
 * Records mouse filter decisions in five bounded in-memory logs: all kept decisions, button
 * down/up, repair, wheel, and completed holds. Register keeps only wheel events and button
 * down/up, stamps each kept event with the wall-clock time and a raw sequence number, and copies
 * it into each matching log with that log's own counter. Holds are built across calls: an
 * unblocked down opens a session for that button, entries matching IsHoldRestoreEntry collect in
 * it, and an unblocked up closes it. The group is written only if the hold lasted long enough.
 * Capacities follow the LogCapacity setting and are reapplied under the lock on every read and
 * write.
 */
using TordaTix.Abstractions.Contracts;
using TordaTix.Abstractions.Models;

namespace TordaTix.Core.Logging;

public sealed partial class ClickLogService : IClickLogService
{
    /// <summary>
    /// A hold counts when up minus down is at least 200 ms, so 199 is dropped and 200 is kept.
    /// </summary>
    private const int HoldRecognitionMilliseconds = 200;
    /// <summary>
    /// Minimum size of the repair log: with LogCapacity 100 it holds 300 entries, and with 500 it
    /// holds 500.
    /// </summary>
    private const int RepairLogCapacity = 300;
    private readonly IAppSettingsService _settingsService;
    private RingBuffer<ClickLogEntry> _entries;
    private RingBuffer<ClickLogEntry> _buttonEntries;
    private RingBuffer<ClickLogEntry> _repairEntries;
    private RingBuffer<ClickLogEntry> _holdEntries;
    private RingBuffer<ClickLogEntry> _wheelEntries;
    private readonly object _sync = new();
    /// <summary>
    /// One open session per button. A new unblocked down replaces any unclosed session and discards
    /// the entries it had collected.
    /// </summary>
    private readonly Dictionary<MouseButton, HoldLogSession> _holdSessions = new();
    /// <summary>
    /// Each log numbers its own entries from 1, so one event carries a different SequenceNumber in
    /// each log.
    /// </summary>
    private long _nextRawSequenceNumber = 1;
    private long _nextButtonSequenceNumber = 1;
    private long _nextRepairSequenceNumber = 1;
    private long _nextHoldSequenceNumber = 1;
    private long _nextWheelSequenceNumber = 1;

    public ClickLogService(IAppSettingsService settingsService)
    {
        _settingsService = settingsService;
        var capacity = _settingsService.GetCurrent().LogCapacity;
        _entries = new RingBuffer<ClickLogEntry>(capacity);
        _buttonEntries = new RingBuffer<ClickLogEntry>(capacity);
        _repairEntries = new RingBuffer<ClickLogEntry>(Math.Max(capacity, RepairLogCapacity));
        _holdEntries = new RingBuffer<ClickLogEntry>(capacity);
        _wheelEntries = new RingBuffer<ClickLogEntry>(capacity);
    }

    public IReadOnlyList<ClickLogEntry> GetSnapshot()
    {
        lock (_sync)
        {
            // A lowered LogCapacity trims the oldest entries lazily, here or on the next Register.
            SyncCapacities();
            return _entries.Snapshot();
        }
    }

    public IReadOnlyList<ClickLogEntry> GetButtonSnapshot()
    {
        lock (_sync)
        {
            SyncCapacities();
            return _buttonEntries.Snapshot();
        }
    }

    public IReadOnlyList<ClickLogEntry> GetRepairSnapshot()
    {
        lock (_sync)
        {
            SyncCapacities();
            return _repairEntries.Snapshot();
        }
    }

    public IReadOnlyList<ClickLogEntry> GetHoldSnapshot()
    {
        lock (_sync)
        {
            SyncCapacities();
            return _holdEntries.Snapshot();
        }
    }

    public IReadOnlyList<ClickLogEntry> GetWheelSnapshot()
    {
        lock (_sync)
        {
            SyncCapacities();
            return _wheelEntries.Snapshot();
        }
    }

    public void ClearButtonLog()
    {
        lock (_sync)
        {
            _buttonEntries.Clear();
        }
    }

    public void ClearRepairLog()
    {
        lock (_sync)
        {
            _repairEntries.Clear();
        }
    }

    public void ClearHoldLog()
    {
        lock (_sync)
        {
            _holdEntries.Clear();
            // Open sessions are dropped as well, so an up that arrives after this call cannot
            // complete a hold whose down came before it.
            _holdSessions.Clear();
        }
    }

    public void ClearWheelLog()
    {
        lock (_sync)
        {
            _wheelEntries.Clear();
        }
    }

    public void Register(FilterDecision decision)
    {
        // Settings are read outside the lock. Button None gets no settings, so its drag fields are
        // logged as false and 0.
        var buttonSettings = decision.Event.Button == MouseButton.None
            ? null
            : _settingsService.GetCurrent().GetButtonSettings(decision.Event.Button);

        if (!ShouldLog(decision))
        {
            return;
        }

        lock (_sync)
        {
            SyncCapacities();
            // When the decision has no display interval, the since-last-up interval is used
            // instead.
            var entry = new ClickLogEntry(
                _nextRawSequenceNumber++,
                DateTimeOffset.UtcNow,
                decision.Event,
                decision.Kind,
                decision.ShouldBlock,
                decision.IntervalSinceLastUpMilliseconds,
                decision.DisplayIntervalMilliseconds ?? decision.IntervalSinceLastUpMilliseconds,
                buttonSettings?.IsDragFixEnabled ?? false,
                buttonSettings?.DragActivationDelayMilliseconds ?? 0);
            _entries.Add(entry);

            if (IsButtonEntry(entry))
            {
                _buttonEntries.Add(entry with { SequenceNumber = _nextButtonSequenceNumber++ });
            }

            if (IsRepairEntry(entry))
            {
                _repairEntries.Add(entry with { SequenceNumber = _nextRepairSequenceNumber++ });
            }

            if (IsWheelEntry(entry))
            {
                _wheelEntries.Add(entry with { SequenceNumber = _nextWheelSequenceNumber++ });
            }

            TrackHoldEntry(entry);
        }
    }

    private static bool ShouldLog(FilterDecision decision)
    {
        // Wheel events are logged even when Button is None.
        if (decision.Event.Action == MouseAction.Wheel)
        {
            return true;
        }

        if (decision.Event.Button != MouseButton.None &&
            decision.Event.Action is MouseAction.Down or MouseAction.Up)
        {
            return true;
        }

        return false;
    }

    private static bool IsButtonEntry(ClickLogEntry entry)
    {
        // The `is Down or Up` pattern applies only to Action. X-button events reach the raw log
        // but are excluded here.
        return entry.Event.Button != MouseButton.None &&
               entry.Event.Button != MouseButton.X &&
               entry.Event.Action is MouseAction.Down or MouseAction.Up;
    }

    private static bool IsWheelEntry(ClickLogEntry entry)
    {
        return entry.Event.Action == MouseAction.Wheel;
    }

    private void TrackHoldEntry(ClickLogEntry entry)
    {
        // The down check comes first, so a qualifying down always starts a fresh session before
        // any lookup.
        if (IsHoldStartEntry(entry))
        {
            _holdSessions[entry.Event.Button] = new HoldLogSession(entry);
            return;
        }

        if (!_holdSessions.TryGetValue(entry.Event.Button, out var session))
        {
            return;
        }

        if (IsHoldRestoreEntry(entry))
        {
            session.RestoredEntries.Add(entry);
            return;
        }

        // Any other entry for this button, including a blocked up, leaves the session open.
        if (!IsHoldEndEntry(entry))
        {
            return;
        }

        // For example, down at 1000 and up at 1350 gives 350. The start entry (with its display
        // interval cleared), the collected entries and then this up (showing 350) are added with
        // consecutive hold numbers.
        var durationMilliseconds = entry.Event.TimestampMilliseconds - session.StartEntry.Event.TimestampMilliseconds;
        if (durationMilliseconds >= HoldRecognitionMilliseconds)
        {
            _holdEntries.Add(session.StartEntry with
            {
                SequenceNumber = _nextHoldSequenceNumber++,
                DisplayIntervalMilliseconds = null
            });

            foreach (var restoredEntry in session.RestoredEntries)
            {
                _holdEntries.Add(restoredEntry with { SequenceNumber = _nextHoldSequenceNumber++ });
            }

            _holdEntries.Add(entry with
            {
                SequenceNumber = _nextHoldSequenceNumber++,
                DisplayIntervalMilliseconds = durationMilliseconds
            });
        }

        // The session is closed whether or not the hold was long enough.
        _holdSessions.Remove(entry.Event.Button);
    }

    private static bool IsHoldStartEntry(ClickLogEntry entry)
    {
        // Blocked downs and the two suppression kinds never open a session.
        return entry.Event.Button != MouseButton.None &&
               entry.Event.Button != MouseButton.X &&
               entry.DecisionKind != FilterDecisionKind.SuppressedDuringDragProtection &&
               entry.DecisionKind != FilterDecisionKind.SuppressedFalseDoubleClickUp &&
               entry.Event.Action == MouseAction.Down &&
               !entry.WasBlocked;
    }

    private static bool IsHoldEndEntry(ClickLogEntry entry)
    {
        return entry.Event.Button != MouseButton.None &&
               entry.Event.Button != MouseButton.X &&
               entry.Event.Action == MouseAction.Up &&
               !entry.WasBlocked;
    }

    private void SyncCapacities()
    {
        var capacity = _settingsService.GetCurrent().LogCapacity;
        _entries.SetCapacity(capacity);
        _buttonEntries.SetCapacity(capacity);
        _repairEntries.SetCapacity(Math.Max(capacity, RepairLogCapacity));
        _holdEntries.SetCapacity(capacity);
        _wheelEntries.SetCapacity(capacity);
    }

    private sealed class HoldLogSession
    {
        public HoldLogSession(ClickLogEntry startEntry)
        {
            StartEntry = startEntry;
        }

        public ClickLogEntry StartEntry { get; }

        public List<ClickLogEntry> RestoredEntries { get; } = new();
    }
}

/// <summary>
/// A bounded FIFO built on Queue. It has no locking of its own; ClickLogService uses it only while
/// holding its lock.
/// </summary>
internal sealed class RingBuffer<T>
{
    private int _capacity;
    private readonly Queue<T> _items = new();

    public RingBuffer(int capacity)
    {
        _capacity = capacity;
    }

    public void SetCapacity(int capacity)
    {
        _capacity = capacity;
        // Shrinking drops the oldest items first, and growing keeps everything.
        while (_items.Count > _capacity)
        {
            _items.Dequeue();
        }
    }

    public void Add(T item)
    {
        // When the buffer is full, the oldest item is removed before the new one is queued.
        if (_items.Count == _capacity)
        {
            _items.Dequeue();
        }

        _items.Enqueue(item);
    }

    /// <summary>
    /// Returns a new array, so later Add or Clear calls do not change a snapshot already handed
    /// out.
    /// </summary>
    public IReadOnlyList<T> Snapshot() => _items.ToArray();

    public void Clear()
    {
        _items.Clear();
    }
}
