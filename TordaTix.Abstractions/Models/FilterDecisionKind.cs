/*
 * Enumerates filter outcomes: ignored or allowed input, double-click suppression, drag protection,
 * extra or reverse wheel ticks, and returns after holds; Ignored is the default.
 */
namespace TordaTix.Abstractions.Models;

public enum FilterDecisionKind
{
    Ignored,
    Allowed,
    AllowedAsRealDoubleClick,
    SuppressedAsFalseDoubleClick,
    SuppressedFalseDoubleClickUp,
    EnteredDragProtection,
    SuppressedDuringDragProtection,
    ReleasedDragProtection,
    SuppressedAsExtraWheelTick,
    SuppressedAsReverseWheelTick,
    AllowedAfterCompletedHold,
    ReturnedAfterFalseDoubleClick
}
