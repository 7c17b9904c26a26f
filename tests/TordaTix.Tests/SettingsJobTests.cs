/*
 * Tests SettingsService over the real SettingsValidator and JsonSettingsStore, whose file lands
 * under a fresh temporary config folder for each test. A new service is built whenever a test
 * needs to read what was saved, so every check after a write goes through the file on disk. The
 * tests cover clamping on update, loading an older flat settings file or an unreadable one, the
 * create, rename, select and delete rules for profiles, and each range the validator enforces.
 * SettingsValidator is also tested on its own, for preferences and for whole saved states.
 */
using TordaTix.Abstractions.Models;
using TordaTix.Core.Settings;
using TordaTix.Platform.Windows.Settings;
using Xunit;

namespace TordaTix.Tests;

public sealed class SettingsJobTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder, and Dispose
    /// removes it with everything inside.
    /// </summary>
    private readonly string _folder = TempConfig.Create();

    public void Dispose()
    {
        Directory.Delete(_folder, true);
    }

    /// <summary>
    /// Each call reads the stored state anew, which is how the tests prove that a change was saved.
    /// </summary>
    private static SettingsService CreateService() => new(new SettingsValidator(), new JsonSettingsStore());

    [Fact]
    public void Update_ClampsOutOfRangeValues_AndSavesThem()
    {
        var service = CreateService();

        // The with expression keeps the current settings and replaces only the left button, which
        // now holds defaults except for the two fields set, and the log capacity.
        var result = service.Update(service.GetCurrent() with
        {
            LeftButton = new ButtonFilterSettings { RangeEndMilliseconds = 400, DragReleaseTimeoutMilliseconds = 0 },
            LogCapacity = 99999
        });
        // "Top" is not kept as given; the test expects the placement to come back as "Right".
        var preferences = service.UpdatePreferences(new AppPreferences { InformationPanelPlacement = "Top", UseDarkTheme = false });

        // The out-of-range values come back clamped: a range end of 400 becomes 100, a release
        // timeout of 0 becomes 1, and a log capacity of 99999 becomes 2000.
        Assert.Equal(100, result.LeftButton.RangeEndMilliseconds);
        Assert.Equal(1, result.LeftButton.DragReleaseTimeoutMilliseconds);
        Assert.Equal(2000, result.LogCapacity);
        Assert.Equal(result, service.GetCurrent());
        Assert.Equal("Right", preferences.InformationPanelPlacement);
        // A second service reads the file, so the same settings, the same active profile id and
        // the same preferences must come back from disk.
        var reloaded = CreateService();
        Assert.Equal(result, reloaded.GetCurrent());
        Assert.Equal(service.GetActiveProfile().Id, reloaded.GetActiveProfile().Id);
        Assert.Equal(preferences, reloaded.GetPreferences());
    }

    [Fact]
    public void LegacyFlatSettingsFile_LoadsAsOneProfile_AndUnreadableFileGivesDefaults()
    {
        // Saving once creates the file and its folders; the search then finds its path wherever
        // the store put it under the test folder.
        Assert.True(new JsonSettingsStore().Save(new AppState()));
        var path = Directory.GetFiles(_folder, "settings.json", SearchOption.AllDirectories).Single();
        // The file is overwritten in the older flat layout, with the settings and preferences at
        // the top level and no profiles.
        File.WriteAllText(path, """
            {
              "LeftButton": { "RangeEndMilliseconds": 40, "IsDragFixEnabled": false },
              "Wheel": { "ReverseScrollRangeEndMilliseconds": 30 },
              "LogCapacity": 500,
              "Language": "en-US",
              "UseDarkTheme": false,
              "InformationPanelPlacement": "Bottom"
            }
            """);

        var service = CreateService();

        // The flat file becomes a single profile, and that profile is the active one.
        var profile = Assert.Single(service.GetProfiles());
        Assert.Equal(profile.Id, service.GetActiveProfile().Id);
        var settings = service.GetCurrent();
        Assert.Equal(40, settings.LeftButton.RangeEndMilliseconds);
        Assert.False(settings.LeftButton.IsDragFixEnabled);
        // A field missing from the file keeps its default of 150.
        Assert.Equal(150, settings.LeftButton.PressRestoreThresholdMilliseconds);
        Assert.Equal(30, settings.Wheel.ReverseScrollRangeEndMilliseconds);
        Assert.Equal(500, settings.LogCapacity);
        var preferences = service.GetPreferences();
        Assert.Equal("en-US", preferences.Language);
        Assert.False(preferences.UseDarkTheme);
        Assert.Equal("Bottom", preferences.InformationPanelPlacement);

        // If the file does not parse, the service starts with one profile that holds default
        // settings.
        File.WriteAllText(path, "{ not json");
        var fallback = CreateService();
        Assert.Single(fallback.GetProfiles());
        Assert.Equal(new AppSettings(), fallback.GetCurrent());
    }

    [Fact]
    public void Profiles_CreateRenameSelectDelete_KeepNamesUniqueAndTheLastProfile()
    {
        var service = CreateService();
        var first = service.GetActiveProfile();
        // The only remaining profile cannot be deleted.
        Assert.False(service.TryDeleteProfile(first.Id, out _));

        // The name is trimmed and the profile's settings are validated, so a log capacity of 5 is
        // raised to 50; creating a profile does not make it active.
        Assert.True(service.TryCreateProfile(" Work ", new AppSettings { LogCapacity = 5 }, out var work));
        Assert.Equal("Work", work.Name);
        Assert.Equal(50, work.Settings.LogCapacity);
        Assert.Equal(first.Id, service.GetActiveProfile().Id);
        // Names are unique regardless of case, so "work" clashes with "Work", and a blank name is
        // refused.
        Assert.False(service.TryCreateProfile("work", new AppSettings(), out _));
        Assert.False(service.TryCreateProfile("  ", new AppSettings(), out _));
        Assert.True(service.TryCreateProfile("Game", new AppSettings(), out var game));

        // Renaming follows the same rules: "WORK" clashes with "Work", an unknown id fails, and a
        // successful new name is trimmed.
        Assert.False(service.TryRenameProfile(game.Id, "WORK", out _));
        Assert.False(service.TryRenameProfile("missing", "Other", out _));
        Assert.True(service.TryRenameProfile(game.Id, " GAME ", out var renamed));
        Assert.Equal("GAME", renamed.Name);

        // Selecting a profile returns its settings and makes them current; a failed select leaves
        // the active profile unchanged.
        Assert.True(service.TrySelectProfile(work.Id, out var current));
        Assert.Equal(50, current.LogCapacity);
        Assert.Equal(current, service.GetCurrent());
        Assert.False(service.TrySelectProfile("missing", out current));
        Assert.Equal(work.Id, service.GetActiveProfile().Id);

        Assert.False(service.TryDeleteProfile("missing", out _));
        // Deleting the active profile makes the first profile active again and returns that
        // profile's settings.
        Assert.True(service.TryDeleteProfile(work.Id, out current));
        Assert.Equal(first.Id, service.GetActiveProfile().Id);
        Assert.Equal(first.Settings, current);

        var reloaded = CreateService();
        // After a reload the profiles keep their order, the deleted one is gone, and the active id
        // survives.
        Assert.Equal([first.Name, "GAME"], reloaded.GetProfiles().Select(p => p.Name));
        Assert.Equal(first.Id, reloaded.GetActiveProfile().Id);
    }

    [Fact]
    public void Validator_ClampsEveryRange_AndRepairsPreferencesAndProfiles()
    {
        var validator = new SettingsValidator();

        // Every value here breaks a rule, so the expected results below show how each rule repairs
        // it.
        var settings = validator.Validate(new AppSettings
        {
            LeftButton = new ButtonFilterSettings
            {
                RangeStartMilliseconds = 80,
                RangeEndMilliseconds = 30,
                PressRestoreThresholdMilliseconds = 900,
                DragActivationDelayMilliseconds = 10,
                DragReleaseTimeoutMilliseconds = 0,
                DragMovementThresholdPixels = 100
            },
            RightButton = new ButtonFilterSettings { RangeStartMilliseconds = 150, RangeEndMilliseconds = -5 },
            Wheel = new WheelFilterSettings
            {
                ExtraTickRangeStartMilliseconds = -1,
                ExtraTickRangeEndMilliseconds = 300,
                ReverseScrollRangeStartMilliseconds = 40,
                ReverseScrollRangeEndMilliseconds = 10
            },
            Calibration = new CalibrationSettings
            {
                TargetSampleCount = 5,
                CandidateBounceUpperBoundMilliseconds = 500,
                MinimumRecommendedThresholdMilliseconds = 0,
                MaximumRecommendedThresholdMilliseconds = 400,
                SafetyMarginMilliseconds = 50
            },
            WindowsDoubleClickTimeMilliseconds = 5000,
            LogCapacity = 10
        });

        // For the left button, an end of 30 below a start of 80 is raised to 80; press restore 900
        // is lowered to 500; drag delay 10 is raised to 50; release timeout 0 is raised to 1; and
        // movement 100 is lowered to 40.
        Assert.Equal(new ButtonFilterSettings
        {
            RangeStartMilliseconds = 80,
            RangeEndMilliseconds = 80,
            PressRestoreThresholdMilliseconds = 500,
            DragActivationDelayMilliseconds = 50,
            DragReleaseTimeoutMilliseconds = 1,
            DragMovementThresholdPixels = 40
        }, settings.LeftButton);
        // For the right button, a start of 150 is capped at 100, and an end of -5 is then raised
        // to that start, so the result is 100 to 100.
        Assert.Equal((100, 100), (settings.RightButton.RangeStartMilliseconds, settings.RightButton.RangeEndMilliseconds));
        Assert.Equal(new ButtonFilterSettings(), settings.MiddleButton);
        // For the wheel, the extra-tick range -1 to 300 becomes 0 to 100, and a reverse-scroll end
        // of 10 below its start of 40 is raised to 40.
        Assert.Equal((0, 100, 40, 40), (settings.Wheel.ExtraTickRangeStartMilliseconds, settings.Wheel.ExtraTickRangeEndMilliseconds,
            settings.Wheel.ReverseScrollRangeStartMilliseconds, settings.Wheel.ReverseScrollRangeEndMilliseconds));
        // For calibration, the values become 5 to 20 samples, a bound of 500 to 150, a minimum of
        // 0 to 1, a maximum of 400 to 150, and a margin of 50 to 20.
        Assert.Equal(new CalibrationSettings
        {
            TargetSampleCount = 20,
            CandidateBounceUpperBoundMilliseconds = 150,
            MinimumRecommendedThresholdMilliseconds = 1,
            MaximumRecommendedThresholdMilliseconds = 150,
            SafetyMarginMilliseconds = 20
        }, settings.Calibration);
        // A double-click time of 5000 is capped at 1000, and a log capacity of 10 is raised to 50.
        Assert.Equal((1000, 50), (settings.WindowsDoubleClickTimeMilliseconds, settings.LogCapacity));

        // A blank language falls back to "ru-RU", and a lowercase "right" is normalized to
        // "Right"; "Hidden" is kept as a valid placement.
        var preferences = validator.ValidatePreferences(new AppPreferences { Language = " ", InformationPanelPlacement = "right" });
        Assert.Equal(("ru-RU", "Right"), (preferences.Language, preferences.InformationPanelPlacement));
        Assert.Equal("Hidden", validator.ValidatePreferences(new AppPreferences { InformationPanelPlacement = "Hidden" }).InformationPanelPlacement);

        // The active id "gone" matches no profile, so the first profile, "a", becomes active.
        // Names are trimmed and each profile's settings validated, and a profile with no data gets
        // an id and the default name expected below.
        var state = validator.ValidateState(new AppState
        {
            Profiles = new ProfilesState
            {
                ActiveProfileId = "gone",
                Profiles = [new SettingsProfile { Id = "a", Name = "  Home ", Settings = new AppSettings { LogCapacity = 1 } }, new SettingsProfile()]
            }
        });
        Assert.Equal("a", state.Profiles.ActiveProfileId);
        Assert.Equal("Home", state.Profiles.Profiles[0].Name);
        Assert.Equal(50, state.Profiles.Profiles[0].Settings.LogCapacity);
        Assert.NotEmpty(state.Profiles.Profiles[1].Id);
        Assert.Equal("Профиль 1", state.Profiles.Profiles[1].Name);

        var empty = validator.ValidateState(new AppState());
        // An empty state gets exactly one profile, and that profile is made active.
        Assert.Equal(Assert.Single(empty.Profiles.Profiles).Id, empty.Profiles.ActiveProfileId);
    }
}
