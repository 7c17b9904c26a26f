/*
 * Tests for ClickLogService, fed hand-built filter decisions rather than real mouse input. They
 * check how one stream of decisions is split into the full, button, repair, wheel and hold logs,
 * how button entries are numbered, and how the capacity setting trims each log. A change to the
 * capacity is made through the SettingsService the log was built with, and the next snapshot
 * already reflects it.
 */
using TordaTix.Abstractions.Models;
using TordaTix.Core.Logging;
using TordaTix.Core.Settings;
using Xunit;
using static TordaTix.Abstractions.Models.FilterDecisionKind;

namespace TordaTix.Tests;

public sealed class ClickLogTests
{
    /// <summary>
    /// Every decision sits at position (0,0), so the timestamp in ms is what the asserts use to
    /// tell entries apart.
    /// </summary>
    private static FilterDecision Decision(long ms, MouseAction action, MouseButton button, FilterDecisionKind kind, bool block) =>
        new(new MouseInputEvent(ms, action, button, 0, 0), kind, block);

    [Fact]
    public void Register_SortsEntriesIntoButtonRepairAndWheelLogs()
    {
        // Default settings: the drag-fix flag and the 300 ms activation delay asserted below come
        // from them and are stored on each entry.
        var log = new ClickLogService(new SettingsService(new SettingsValidator()));

        log.Register(Decision(1000, MouseAction.Move, MouseButton.None, Allowed, false));
        log.Register(Decision(1001, MouseAction.Down, MouseButton.None, Ignored, false));
        log.Register(Decision(1002, MouseAction.Down, MouseButton.X, Allowed, false));
        log.Register(Decision(1003, MouseAction.Down, MouseButton.Left, Allowed, false));
        log.Register(Decision(1004, MouseAction.Up, MouseButton.Left, SuppressedFalseDoubleClickUp, true));
        log.Register(Decision(1005, MouseAction.Down, MouseButton.Left, ReturnedAfterFalseDoubleClick, false));
        log.Register(Decision(1006, MouseAction.Up, MouseButton.Right, ReleasedDragProtection, false));
        log.Register(Decision(1007, MouseAction.Wheel, MouseButton.None, SuppressedAsExtraWheelTick, true));

        // The move at 1000 and the buttonless down at 1001 never reach the full log. The X button
        // at 1002 and the wheel at 1007 stay out of the button log, whose own numbering starts
        // again at 1. Only the non-plain kinds from 1004 onward reach the repair log.
        Assert.Equal([1002L, 1003, 1004, 1005, 1006, 1007], log.GetSnapshot().Select(e => e.Event.TimestampMilliseconds));
        Assert.Equal([1003L, 1004, 1005, 1006], log.GetButtonSnapshot().Select(e => e.Event.TimestampMilliseconds));
        Assert.Equal([1L, 2, 3, 4], log.GetButtonSnapshot().Select(e => e.SequenceNumber));
        Assert.Equal([1004L, 1005, 1006, 1007], log.GetRepairSnapshot().Select(e => e.Event.TimestampMilliseconds));
        Assert.Equal(1007, Assert.Single(log.GetWheelSnapshot()).Event.TimestampMilliseconds);
        Assert.Empty(log.GetHoldSnapshot());
        Assert.True(log.GetButtonSnapshot()[0].IsDragFixEnabledForEvent);
        Assert.Equal(300, log.GetButtonSnapshot()[0].DragActivationDelayMillisecondsForEvent);

        // Clearing the repair log leaves the button log with all 4 entries.
        log.ClearRepairLog();
        Assert.Empty(log.GetRepairSnapshot());
        Assert.Equal(4, log.GetButtonSnapshot().Count);
    }

    [Fact]
    public void Logs_KeepTheNewestEntriesUpToCapacity_AndRepairLogKeepsAtLeast300()
    {
        var settings = new SettingsService(new SettingsValidator(), null, new AppSettings { LogCapacity = 100 });
        var log = new ClickLogService(settings);
        for (var ms = 1; ms <= 120; ms++)
        {
            log.Register(Decision(ms, MouseAction.Down, MouseButton.Left, SuppressedAsFalseDoubleClick, true));
        }

        // 120 entries with a capacity of 100 keep the newest 100, so the first has sequence 120 -
        // 100 + 1 = 21. The repair log still holds all 120.
        Assert.Equal(100, log.GetButtonSnapshot().Count);
        Assert.Equal(21, log.GetButtonSnapshot()[0].SequenceNumber);
        Assert.Equal(120, log.GetRepairSnapshot().Count);

        // Lowering the capacity to 10 trims at once, but the asserts expect 50 entries and not 10:
        // 120 - 50 + 1 = 71. The repair log is still untouched.
        settings.Update(settings.GetCurrent() with { LogCapacity = 10 });
        Assert.Equal(71, log.GetButtonSnapshot()[0].SequenceNumber);
        Assert.Equal(50, log.GetSnapshot().Count);
        Assert.Equal(120, log.GetRepairSnapshot().Count);
    }
}
