/*
 * The root record of the settings file, which pairs window preferences with the profile list.
 * Every member is init-only and has a default, so new AppState() gives a usable value that has no
 * profiles yet.
 */
namespace TordaTix.Abstractions.Models;

/// <summary>
/// Everything the settings file holds: the window preferences and the profiles.
/// </summary>
public sealed record AppState
{
    public AppPreferences Preferences { get; init; } = new();

    public ProfilesState Profiles { get; init; } = new();
}

public sealed record AppPreferences
{
    /// <summary>
    /// App replaces this default by passing a detected language code as the initial preferences.
    /// </summary>
    public string Language { get; init; } = "ru-RU";

    public bool UseDarkTheme { get; init; } = true;

    public bool ShowLeftButton { get; init; } = true;

    public bool ShowWheelButton { get; init; } = true;

    public bool ShowRightButton { get; init; } = true;

    public bool ShowMiddleButton { get; init; } = true;

    public bool ShowInformationBlock { get; init; } = true;

    /// <summary>
    /// "Right", "Bottom" or "Hidden".
    /// </summary>
    public string InformationPanelPlacement { get; init; } = "Right";
}

public sealed record ProfilesState
{
    /// <summary>
    /// Null when nothing is marked active; Profiles starts as an empty list rather than null.
    /// </summary>
    public string? ActiveProfileId { get; init; }

    public IReadOnlyList<SettingsProfile> Profiles { get; init; } = [];
}

public sealed record SettingsProfile
{
    /// <summary>
    /// An empty Id and Name mean that a profile built with new() has no identity until both are
    /// set.
    /// </summary>
    public string Id { get; init; } = string.Empty;

    public string Name { get; init; } = string.Empty;

    public AppSettings Settings { get; init; } = new();

    public DateTimeOffset CreatedUtc { get; init; }

    public DateTimeOffset UpdatedUtc { get; init; }
}
