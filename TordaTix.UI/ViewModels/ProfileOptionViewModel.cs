/*
 * Represents one row of a profile picker. All state flags are fixed at construction, and only
 * DraftName raises change notifications, so an edit box can bind to it two-way. The derived row
 * properties choose the row's look: an add action splits into available or locked, and any other
 * row is normal unless it is being edited or is confirming a delete. Changing a row's state
 * requires building a new instance.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace TordaTix.UI.ViewModels;

public partial class ProfileOptionViewModel : ObservableObject
{
    public ProfileOptionViewModel(
        string id,
        string label,
        string draftName,
        bool isSelected,
        bool isAddAction,
        bool isLocked,
        bool isEditing,
        bool isDeleteConfirmation,
        bool isSelectable,
        bool isNewProfile)
    {
        Id = id;
        Label = label;
        // Sets the backing field directly, so no PropertyChanged is raised during construction.
        _draftName = draftName;
        IsSelected = isSelected;
        IsAddAction = isAddAction;
        IsLocked = isLocked;
        IsEditing = isEditing;
        IsDeleteConfirmation = isDeleteConfirmation;
        IsSelectable = isSelectable;
        IsNewProfile = isNewProfile;
    }

    public string Id { get; }

    public string Label { get; }

    /// <summary>
    /// The toolkit generates a public DraftName property with change notification from this field.
    /// </summary>
    [ObservableProperty]
    private string _draftName;

    public bool IsSelected { get; }

    public bool IsAddAction { get; }

    public bool IsLocked { get; }

    public bool IsEditing { get; }

    public bool IsDeleteConfirmation { get; }

    public bool IsSelectable { get; }

    public bool IsNewProfile { get; }

    /// <summary>
    /// Example: with IsAddAction false and IsEditing true, the row is not normal.
    /// </summary>
    public bool IsNormalProfileRow => !IsAddAction && !IsEditing && !IsDeleteConfirmation;

    public bool IsAddAvailableRow => IsAddAction && !IsLocked;

    public bool IsAddLockedRow => IsAddAction && IsLocked;
}
