/*
 * Keeps the app's preferences and a list of named settings profiles, one of them active, in one
 * in-memory AppState that every public method reads or replaces under a single lock. Mutations
 * never edit the state in place: each builds a new state with record with-expressions, assigns it
 * to _state, then hands the whole state to the optional store to save. Methods ending in Unsafe
 * assume the caller already holds _sync. The constructor loads or builds a state and runs it
 * through SettingsValidator, so the service starts with at least one profile and an active id that
 * matches one of them.
 */
using TordaTix.Abstractions.Contracts;
using TordaTix.Abstractions.Models;

namespace TordaTix.Core.Settings;

public sealed class SettingsService : IAppSettingsService, IProfilesService
{
    private readonly ISettingsStore? _settingsStore;
    private readonly SettingsValidator _validator;
    private AppState _state;
    private readonly object _sync = new();

    public SettingsService(
        SettingsValidator validator,
        ISettingsStore? settingsStore = null,
        AppSettings? initialSettings = null,
        AppPreferences? initialPreferences = null)
    {
        _settingsStore = settingsStore;
        _validator = validator;

        // A null store, or a Load that returns null, falls through to a fresh state built from the
        // given settings and preferences, or from type defaults when those are null too.
        var loaded = settingsStore?.Load() ?? CreateDefaultState(
            initialSettings ?? new AppSettings(),
            initialPreferences ?? new AppPreferences());

        // The language argument only matters when the loaded state has no Preferences; otherwise
        // the validator keeps the language already in the state.
        _state = _validator.ValidateState(
            loaded,
            language: initialPreferences?.Language ?? "ru-RU");
    }

    public AppSettings GetCurrent()
    {
        lock (_sync)
        {
            // Relies on the invariant that the active id names an existing profile; First throws
            // InvalidOperationException if it does not.
            return GetActiveProfileUnsafe().Settings;
        }
    }

    public AppSettings Update(AppSettings settings)
    {
        lock (_sync)
        {
            var validatedSettings = _validator.Validate(settings);
            var currentProfile = GetActiveProfileUnsafe();
            // The with-expression keeps Id, Name and CreatedUtc, so only the settings and the
            // update time change.
            var updatedProfile = currentProfile with
            {
                Settings = validatedSettings,
                UpdatedUtc = DateTimeOffset.UtcNow
            };
            ReplaceProfileUnsafe(updatedProfile, currentProfile.Id);
            SaveUnsafe();
            return validatedSettings;
        }
    }

    public AppPreferences GetPreferences()
    {
        lock (_sync)
        {
            return _state.Preferences;
        }
    }

    public AppPreferences UpdatePreferences(AppPreferences preferences)
    {
        lock (_sync)
        {
            _state = _state with
            {
                Preferences = _validator.ValidatePreferences(preferences)
            };
            SaveUnsafe();
            return _state.Preferences;
        }
    }

    public IReadOnlyList<SettingsProfile> GetProfiles()
    {
        lock (_sync)
        {
            // ToList hands out a new list, so callers cannot change the internal one and later
            // replacements of _state do not show up in it.
            return _state.Profiles.Profiles.ToList();
        }
    }

    public SettingsProfile GetActiveProfile()
    {
        lock (_sync)
        {
            return GetActiveProfileUnsafe();
        }
    }

    public bool TrySelectProfile(string profileId, out AppSettings currentSettings)
    {
        lock (_sync)
        {
            var selectedProfile = _state.Profiles.Profiles.FirstOrDefault(item => item.Id == profileId);
            if (selectedProfile is null)
            {
                // An unknown id leaves the state untouched and saves nothing, but still reports
                // the current active settings.
                currentSettings = GetActiveProfileUnsafe().Settings;
                return false;
            }

            _state = _state with
            {
                Profiles = _state.Profiles with
                {
                    ActiveProfileId = selectedProfile.Id
                }
            };

            SaveUnsafe();
            currentSettings = selectedProfile.Settings;
            return true;
        }
    }

    public bool TryCreateProfile(string name, AppSettings settings, out SettingsProfile profile)
    {
        lock (_sync)
        {
            var normalizedName = NormalizeProfileName(name);
            // Names are trimmed and compared case-insensitively, so " work " is rejected when a
            // profile named "Work" exists.
            if (normalizedName is null || HasProfileNameUnsafe(normalizedName))
            {
                // On failure the out value is null despite its non-nullable type, so callers must
                // check the return value first.
                profile = null!;
                return false;
            }

            var now = DateTimeOffset.UtcNow;
            profile = new SettingsProfile
            {
                Id = Guid.NewGuid().ToString("N"),
                Name = normalizedName,
                Settings = _validator.Validate(settings),
                CreatedUtc = now,
                UpdatedUtc = now
            };

            var profiles = _state.Profiles.Profiles.ToList();
            profiles.Add(profile);
            _state = _state with
            {
                Profiles = _state.Profiles with
                {
                    Profiles = profiles
                }
            };

            SaveUnsafe();
            return true;
        }
    }

    public bool TryRenameProfile(string profileId, string name, out SettingsProfile profile)
    {
        lock (_sync)
        {
            var currentProfile = _state.Profiles.Profiles.FirstOrDefault(item => item.Id == profileId);
            var normalizedName = NormalizeProfileName(name);

            // Passing the profile's own id to the name check lets a profile be renamed to a
            // different casing of its own name, such as "work" to "Work".
            if (currentProfile is null || normalizedName is null || HasProfileNameUnsafe(normalizedName, profileId))
            {
                profile = null!;
                return false;
            }

            profile = currentProfile with
            {
                Name = normalizedName,
                UpdatedUtc = DateTimeOffset.UtcNow
            };

            ReplaceProfileUnsafe(profile, currentProfile.Id);
            SaveUnsafe();
            return true;
        }
    }

    public bool TryDeleteProfile(string profileId, out AppSettings currentSettings)
    {
        lock (_sync)
        {
            var profiles = _state.Profiles.Profiles.ToList();
            // Refusing to delete the only profile keeps at least one in the list, which
            // GetActiveProfileUnsafe depends on.
            if (profiles.Count <= 1)
            {
                currentSettings = GetActiveProfileUnsafe().Settings;
                return false;
            }

            var existingProfile = profiles.FirstOrDefault(item => item.Id == profileId);
            if (existingProfile is null)
            {
                currentSettings = GetActiveProfileUnsafe().Settings;
                return false;
            }

            // Removes every entry carrying this id, not just the first match.
            profiles.RemoveAll(item => item.Id == profileId);

            // When the active profile is the one being deleted, the first remaining profile in
            // list order becomes active.
            var activeProfileId = _state.Profiles.ActiveProfileId == profileId
                ? profiles[0].Id
                : _state.Profiles.ActiveProfileId;

            _state = _state with
            {
                Profiles = _state.Profiles with
                {
                    ActiveProfileId = activeProfileId,
                    Profiles = profiles
                }
            };

            SaveUnsafe();
            // Read after the save so it reflects the active profile that may just have been
            // reassigned.
            currentSettings = GetActiveProfileUnsafe().Settings;
            return true;
        }
    }

    private static AppState CreateDefaultState(AppSettings initialSettings, AppPreferences initialPreferences)
    {
        // A blank language falls back to "ru-RU" for naming, so the first profile is named, for
        // example, "Профиль 1".
        var defaultProfile = SettingsValidator.CreateDefaultProfile(
            string.IsNullOrWhiteSpace(initialPreferences.Language) ? "ru-RU" : initialPreferences.Language,
            index: 1,
            settings: initialSettings);

        return new AppState
        {
            Preferences = initialPreferences,
            Profiles = new ProfilesState
            {
                ActiveProfileId = defaultProfile.Id,
                Profiles = new[] { defaultProfile }
            }
        };
    }

    private SettingsProfile GetActiveProfileUnsafe()
    {
        return _state.Profiles.Profiles.First(profile => profile.Id == _state.Profiles.ActiveProfileId);
    }

    private void ReplaceProfileUnsafe(SettingsProfile profile, string existingProfileId)
    {
        // Select swaps the matching entry where it stands, so list order is preserved.
        var profiles = _state.Profiles.Profiles
            .Select(item => item.Id == existingProfileId ? profile : item)
            .ToList();

        _state = _state with
        {
            Profiles = _state.Profiles with
            {
                Profiles = profiles
            }
        };
    }

    private bool HasProfileNameUnsafe(string normalizedName, string? excludeProfileId = null)
    {
        return _state.Profiles.Profiles.Any(profile =>
            profile.Id != excludeProfileId &&
            string.Equals(profile.Name, normalizedName, StringComparison.OrdinalIgnoreCase));
    }

    private static string? NormalizeProfileName(string name)
    {
        // Trimming first means a name of only spaces becomes empty and is returned as null.
        var normalized = name.Trim();
        return string.IsNullOrWhiteSpace(normalized) ? null : normalized;
    }

    private void SaveUnsafe()
    {
        // Without a store, changes live only in memory for the lifetime of this instance.
        _settingsStore?.Save(_state);
    }
}
