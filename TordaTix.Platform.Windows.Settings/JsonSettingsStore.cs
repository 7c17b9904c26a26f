/*
 * Saves and loads the program's AppState as indented JSON in a settings.json file inside the
 * shared application-data folder. Load first reads the file as the current AppState shape. If that
 * yields no profiles, it reads the same text again in the older flat layout and converts it into a
 * state with a single active profile. Save writes a temporary file and then moves it over the real
 * one. Neither method throws: failures come back as null or false.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using TordaTix.Abstractions.Contracts;
using TordaTix.Abstractions.Models;

namespace TordaTix.Platform.Windows.Settings;

public sealed class JsonSettingsStore : ISettingsStore
{
    /// <summary>
    /// Load and Save use the same options, so whatever Save writes, Load reads back with the same
    /// property-name rules.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true
    };

    private readonly string _settingsFilePath;

    /// <summary>
    /// The path is fixed here, so later calls to GetDataDirectory do not move an existing store.
    /// </summary>
    public JsonSettingsStore()
    {
        string directory = GetDataDirectory();
        _settingsFilePath = Path.Combine(directory, "settings.json");
    }

    /// <summary>
    /// The application-data folder that every file store of the program shares. It is resolved
    /// on each call, so a store picks up the folder of the moment it is constructed.
    /// </summary>
    internal static string GetDataDirectory()
    {
        string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        return Path.Combine(appData, "MouseZen");
    }

    public AppState? Load()
    {
        try
        {
            // A missing file returns null, the same result as a read or parse error, so callers
            // cannot tell a first run from a broken file.
            if (!File.Exists(_settingsFilePath))
            {
                return null;
            }

            string json = File.ReadAllText(_settingsFilePath);

            AppState? state = JsonSerializer.Deserialize<AppState>(json, SerializerOptions);
            // A flat legacy file also parses as an AppState, but it has no profiles, so an empty
            // profile list is what sends the text to the legacy reader below.
            if (state is not null && state.Profiles.Profiles.Count > 0)
            {
                return state;
            }

            // Keys missing from the legacy JSON keep the record's initializer defaults. For
            // example, a file without LogCapacity converts with 200.
            LegacySettingsFile? legacy = JsonSerializer.Deserialize<LegacySettingsFile>(json, SerializerOptions);
            return legacy is null ? null : ConvertLegacyState(legacy);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns true only after the file has been fully replaced.
    /// </summary>
    public bool Save(AppState state)
    {
        try
        {
            string? directory = Path.GetDirectoryName(_settingsFilePath);
            if (directory is null)
            {
                return false;
            }

            Directory.CreateDirectory(directory);

            string json = JsonSerializer.Serialize(state, SerializerOptions);
            // The JSON goes to a sibling .tmp file first and is then moved over settings.json with
            // overwrite on. A failure partway through writing leaves the previous settings file in
            // place instead of a truncated one.
            string tempPath = _settingsFilePath + ".tmp";
            File.WriteAllText(tempPath, json);
            File.Move(tempPath, _settingsFilePath, true);

            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The flat fields split in two: display options go to AppPreferences and filter values go to
    /// AppSettings. Those settings become the one profile, and that profile is marked active.
    /// </summary>
    private static AppState ConvertLegacyState(LegacySettingsFile legacy)
    {
        AppPreferences preferences = new()
        {
            Language = legacy.Language,
            UseDarkTheme = legacy.UseDarkTheme,
            ShowLeftButton = legacy.ShowLeftButton,
            ShowWheelButton = legacy.ShowWheelButton,
            ShowRightButton = legacy.ShowRightButton,
            ShowMiddleButton = legacy.ShowMiddleButton,
            ShowInformationBlock = legacy.ShowInformationBlock,
            InformationPanelPlacement = legacy.InformationPanelPlacement
        };

        AppSettings legacySettings = new()
        {
            LeftButton = legacy.LeftButton,
            RightButton = legacy.RightButton,
            MiddleButton = legacy.MiddleButton,
            Wheel = legacy.Wheel,
            Calibration = legacy.Calibration,
            WindowsDoubleClickTimeMilliseconds = legacy.WindowsDoubleClickTimeMilliseconds,
            LogCapacity = legacy.LogCapacity
        };
        // The profile's Id is reused as ActiveProfileId below, so the state always points at a
        // profile that exists.
        SettingsProfile profile = TordaTix.Core.Settings.SettingsValidator.CreateDefaultProfile(preferences.Language, 1, legacySettings);

        return new AppState
        {
            Preferences = preferences,
            Profiles = new ProfilesState
            {
                ActiveProfileId = profile.Id,
                Profiles = [profile]
            }
        };
    }

    /// <summary>
    /// Компактный формат без версионирования — читает существующий settings.json.
    /// </summary>
    private sealed record LegacySettingsFile
    {
        public ButtonFilterSettings LeftButton { get; init; } = new();

        public ButtonFilterSettings RightButton { get; init; } = new();

        public ButtonFilterSettings MiddleButton { get; init; } = new();

        public WheelFilterSettings Wheel { get; init; } = new();

        public CalibrationSettings Calibration { get; init; } = new();

        /// <summary>
        /// These defaults also apply to a legacy file that holds only some of the keys.
        /// </summary>
        public int WindowsDoubleClickTimeMilliseconds { get; init; } = 500;

        public int LogCapacity { get; init; } = 200;

        public string Language { get; init; } = "ru-RU";

        public bool UseDarkTheme { get; init; } = true;

        public bool ShowLeftButton { get; init; } = true;

        public bool ShowWheelButton { get; init; } = true;

        public bool ShowRightButton { get; init; } = true;

        public bool ShowMiddleButton { get; init; } = true;

        public bool ShowInformationBlock { get; init; } = true;

        public string InformationPanelPlacement { get; init; } = "Right";
    }
}
