/*
 * Declares one combined ClickLogEntry snapshot plus button, repair, hold and wheel snapshots; only
 * those four categories have their own clear method.
 */
using TordaTix.Abstractions.Models;

namespace TordaTix.Abstractions.Contracts;

public interface IClickLogService
{
    IReadOnlyList<ClickLogEntry> GetSnapshot();

    IReadOnlyList<ClickLogEntry> GetButtonSnapshot();

    IReadOnlyList<ClickLogEntry> GetRepairSnapshot();

    IReadOnlyList<ClickLogEntry> GetHoldSnapshot();

    IReadOnlyList<ClickLogEntry> GetWheelSnapshot();

    void ClearButtonLog();

    void ClearRepairLog();

    void ClearHoldLog();

    void ClearWheelLog();
}
