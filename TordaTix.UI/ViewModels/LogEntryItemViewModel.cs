namespace TordaTix.UI.ViewModels;

/// <summary>
/// One row of a log list. Text joins the non-empty columns and is what copying puts on the
/// clipboard.
/// </summary>
public sealed class LogEntryItemViewModel(
    string timeText,
    string buttonText,
    string actionText,
    string intervalText,
    string reasonText,
    bool isHighlighted)
{
    public string TimeText { get; } = timeText;

    public string ButtonText { get; } = buttonText;

    public string ActionText { get; } = actionText;

    public string IntervalText { get; } = intervalText;

    public string ReasonText { get; } = reasonText;

    /// <summary>
    /// Marks the rows where the filter changed what the system sees.
    /// </summary>
    public bool IsHighlighted { get; } = isHighlighted;

    public string Text => string.Join(
        "  ",
        new[] { TimeText, ButtonText, ActionText, IntervalText, ReasonText }.Where(part => part.Length > 0));
}
