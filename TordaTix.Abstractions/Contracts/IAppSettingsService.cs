/*
 * Declares get and update pairs for AppSettings and AppPreferences; each update method returns the
 * same type it takes.
 */
using TordaTix.Abstractions.Models;

namespace TordaTix.Abstractions.Contracts;

public interface IAppSettingsService
{
    AppSettings GetCurrent();

    AppSettings Update(AppSettings settings);

    AppPreferences GetPreferences();

    AppPreferences UpdatePreferences(AppPreferences preferences);
}
