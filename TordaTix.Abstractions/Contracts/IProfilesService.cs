/*
 * Declares listing profiles, reading the active one, and Try-pattern select, create, rename and
 * delete calls. Select and delete output an AppSettings named currentSettings, while create and
 * rename output the affected SettingsProfile.
 */
using TordaTix.Abstractions.Models;

namespace TordaTix.Abstractions.Contracts;

public interface IProfilesService
{
    IReadOnlyList<SettingsProfile> GetProfiles();

    SettingsProfile GetActiveProfile();

    bool TrySelectProfile(string profileId, out AppSettings currentSettings);

    bool TryCreateProfile(
        string name,
        AppSettings settings,
        out SettingsProfile profile);

    bool TryRenameProfile(
        string profileId,
        string name,
        out SettingsProfile profile);

    bool TryDeleteProfile(
        string profileId,
        out AppSettings currentSettings);
}
