/*
 * Normalizes settings, preferences and whole saved states by clamping numeric fields into fixed
 * inclusive ranges and replacing blank or unknown strings with defaults. Record with-expressions
 * mean fields not listed pass through unchanged. Some calibration upper bounds come from the
 * InputTimingOptions given at construction. ValidateState also repairs the profile list: it adds a
 * default profile when none exist, gives each profile an id and a trimmed name, and points the
 * active id at an existing profile. Default profile names are picked from the two-letter language
 * code of a culture name.
 */
using System.Globalization;
using TordaTix.Abstractions.Models;

namespace TordaTix.Core.Settings;

public sealed class SettingsValidator
{
    /// <summary>
    /// Supplies the upper bounds used for the calibration thresholds and the candidate bounce
    /// bound.
    /// </summary>
    private readonly InputTimingOptions _timingOptions;

    public SettingsValidator(InputTimingOptions? timingOptions = null)
    {
        _timingOptions = timingOptions ?? new InputTimingOptions();
    }

    public AppState ValidateState(AppState state, string language = "ru-RU")
    {
        // A null state, or one without preferences, takes preferences built from the language
        // argument before they are validated.
        var preferences = ValidatePreferences(state?.Preferences ?? new AppPreferences { Language = language });
        // Default profile names use the validated preference language, which can differ from the
        // language argument.
        var profiles = ValidateProfiles(state?.Profiles, preferences.Language);

        return new AppState
        {
            Preferences = preferences,
            Profiles = profiles
        };
    }

    public AppSettings Validate(AppSettings settings)
    {
        // Each field is clamped inclusively; for example, LogCapacity 10 becomes 50 and 5000
        // becomes 2000.
        return settings with
        {
            LeftButton = ValidateButton(settings.LeftButton),
            RightButton = ValidateButton(settings.RightButton),
            MiddleButton = ValidateButton(settings.MiddleButton),
            Wheel = ValidateWheel(settings.Wheel),
            Calibration = ValidateCalibration(settings.Calibration, _timingOptions),
            WindowsDoubleClickTimeMilliseconds = Clamp(settings.WindowsDoubleClickTimeMilliseconds, 100, 1000),
            LogCapacity = Clamp(settings.LogCapacity, 50, 2000)
        };
    }

    public AppPreferences ValidatePreferences(AppPreferences preferences)
    {
        // The placement match is case-sensitive, so "bottom" is not accepted and becomes "Right".
        return preferences with
        {
            Language = string.IsNullOrWhiteSpace(preferences.Language) ? "ru-RU" : preferences.Language,
            InformationPanelPlacement = ValidateInformationPanelPlacement(preferences.InformationPanelPlacement)
        };
    }

    private ProfilesState ValidateProfiles(ProfilesState? state, string language)
    {
        var profiles = (state?.Profiles ?? Array.Empty<SettingsProfile>())
            .Select(profile => ValidateProfile(profile, language))
            .ToList();

        // A missing or empty list gets one default profile numbered 1, whose settings come from a
        // new AppSettings without passing through Validate.
        if (profiles.Count == 0)
        {
            profiles.Add(CreateDefaultProfile(language, 1, new AppSettings()));
        }

        var activeProfileId = state?.ActiveProfileId;
        // A blank active id, or one naming no profile, falls back to the first profile.
        if (string.IsNullOrWhiteSpace(activeProfileId) || profiles.All(profile => profile.Id != activeProfileId))
        {
            activeProfileId = profiles[0].Id;
        }

        return new ProfilesState
        {
            ActiveProfileId = activeProfileId,
            Profiles = profiles
        };
    }

    private SettingsProfile ValidateProfile(SettingsProfile profile, string language)
    {
        // Null entries in a loaded list are replaced by a new default profile numbered 1.
        if (profile is null)
        {
            return CreateDefaultProfile(language, 1, new AppSettings());
        }

        // Existing non-blank ids are kept as they are; only blank ones get a new GUID.
        var id = string.IsNullOrWhiteSpace(profile.Id) ? Guid.NewGuid().ToString("N") : profile.Id;
        var name = string.IsNullOrWhiteSpace(profile.Name)
            ? BuildDefaultProfileName(language, 1)
            : profile.Name.Trim();

        return profile with
        {
            Id = id,
            Name = name,
            Settings = Validate(profile.Settings ?? new AppSettings())
        };
    }

    /// <summary>
    /// Settings are stored as passed, without Validate; ValidateState passes its result through
    /// ValidateProfile, which validates them.
    /// </summary>
    public static SettingsProfile CreateDefaultProfile(string language, int index, AppSettings settings)
    {
        var now = DateTimeOffset.UtcNow;
        return new SettingsProfile
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = BuildDefaultProfileName(language, index),
            Settings = settings,
            CreatedUtc = now,
            UpdatedUtc = now
        };
    }

    public static string BuildDefaultProfileName(string language, int index)
    {
        var format = ResolveProfileNameFormat(language);
        // The index is formatted with the invariant culture; for example, "de-DE" with index 2
        // gives "Profil 2".
        return string.Format(CultureInfo.InvariantCulture, format, index);
    }

    private static string ResolveProfileNameFormat(string language)
    {
        if (!string.IsNullOrWhiteSpace(language))
        {
            try
            {
                var culture = CultureInfo.GetCultureInfo(language);
                // A recognized culture whose language is not listed gets the English format; for
                // example, "ja-JP" gives "Profile 1".
                return culture.TwoLetterISOLanguageName switch
                {
                    "de" => "Profil {0}",
                    "en" => "Profile {0}",
                    "es" => "Perfil {0}",
                    "fr" => "Profil {0}",
                    "id" => "Profil {0}",
                    "pt" => "Perfil {0}",
                    "ru" => "Профиль {0}",
                    "tr" => "Profil {0}",
                    "vi" => "Hồ sơ {0}",
                    _ => "Profile {0}"
                };
            }
            catch (System.Globalization.CultureNotFoundException)
            {
            }
        }

        // Reached for a blank language or when the culture lookup throws CultureNotFoundException
        // for an unknown name.
        return "Профиль {0}";
    }

    private static string ValidateInformationPanelPlacement(string placement)
    {
        return placement switch
        {
            "Right" => "Right",
            "Bottom" => "Bottom",
            "Hidden" => "Hidden",
            _ => "Right"
        };
    }

    private static ButtonFilterSettings ValidateButton(ButtonFilterSettings settings)
    {
        var rangeStart = Clamp(settings.RangeStartMilliseconds, 0, 100);
        // The end is clamped to no less than the clamped start; for example, start 40 and end 20
        // give end 40, and start 120 pulls both to 100.
        var rangeEnd = Clamp(settings.RangeEndMilliseconds, rangeStart, 100);

        return settings with
        {
            RangeStartMilliseconds = rangeStart,
            RangeEndMilliseconds = rangeEnd,
            PressRestoreThresholdMilliseconds = Clamp(settings.PressRestoreThresholdMilliseconds, 50, 500),
            DragActivationDelayMilliseconds = Clamp(settings.DragActivationDelayMilliseconds, 50, 1000),
            DragReleaseTimeoutMilliseconds = Clamp(settings.DragReleaseTimeoutMilliseconds, 1, 150),
            DragMovementThresholdPixels = Clamp(settings.DragMovementThresholdPixels, 1, 40)
        };
    }

    private static WheelFilterSettings ValidateWheel(WheelFilterSettings settings)
    {
        // The extra-tick and reverse-scroll ranges are each kept ordered on their own, with both
        // ends in 0 to 100.
        var extraTickStart = Clamp(settings.ExtraTickRangeStartMilliseconds, 0, 100);
        var extraTickEnd = Clamp(settings.ExtraTickRangeEndMilliseconds, extraTickStart, 100);
        var reverseStart = Clamp(settings.ReverseScrollRangeStartMilliseconds, 0, 100);
        var reverseEnd = Clamp(settings.ReverseScrollRangeEndMilliseconds, reverseStart, 100);

        return settings with
        {
            ExtraTickRangeStartMilliseconds = extraTickStart,
            ExtraTickRangeEndMilliseconds = extraTickEnd,
            ReverseScrollRangeStartMilliseconds = reverseStart,
            ReverseScrollRangeEndMilliseconds = reverseEnd
        };
    }

    private static CalibrationSettings ValidateCalibration(CalibrationSettings settings, InputTimingOptions timingOptions)
    {
        var minimumRecommendedThreshold = Clamp(
            settings.MinimumRecommendedThresholdMilliseconds,
            1,
            timingOptions.CalibrationMaximumRecommendedThresholdMilliseconds);
        // With an options maximum of 30, a stored minimum of 50 becomes 30, and a stored maximum
        // of 10 is then raised to 30.
        var maximumRecommendedThreshold = Clamp(
            settings.MaximumRecommendedThresholdMilliseconds,
            minimumRecommendedThreshold,
            timingOptions.CalibrationMaximumRecommendedThresholdMilliseconds);

        return settings with
        {
            TargetSampleCount = Clamp(settings.TargetSampleCount, 20, 1000),
            CandidateBounceUpperBoundMilliseconds = Clamp(
                settings.CandidateBounceUpperBoundMilliseconds,
                20,
                timingOptions.CalibrationCandidateBounceUpperBoundMilliseconds),
            MinimumRecommendedThresholdMilliseconds = minimumRecommendedThreshold,
            MaximumRecommendedThresholdMilliseconds = maximumRecommendedThreshold,
            SafetyMarginMilliseconds = Clamp(settings.SafetyMarginMilliseconds, 0, 20)
        };
    }

    private static int Clamp(int value, int minimum, int maximum)
    {
        // Both bounds are inclusive; for example, Clamp(0, 1, 40) returns 1 and Clamp(41, 1, 40)
        // returns 40.
        return value < minimum ? minimum : value > maximum ? maximum : value;
    }
}
