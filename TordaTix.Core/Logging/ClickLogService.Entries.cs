using TordaTix.Abstractions.Models;

namespace TordaTix.Core.Logging;

public sealed partial class ClickLogService
{
    /// <summary>
    /// A repair is any entry where the filter changed what the system sees: a blocked event, a
    /// held-back press returned late or a held-back release emitted at its deadline.
    /// </summary>
    private static bool IsRepairEntry(ClickLogEntry entry)
    {
        return entry.WasBlocked ||
               entry.DecisionKind is FilterDecisionKind.ReturnedAfterFalseDoubleClick or FilterDecisionKind.ReleasedDragProtection;
    }

    /// <summary>
    /// The releases and re-presses swallowed while drag protection holds the button.
    /// </summary>
    private static bool IsHoldRestoreEntry(ClickLogEntry entry)
    {
        return entry.DecisionKind == FilterDecisionKind.SuppressedDuringDragProtection;
    }
}
