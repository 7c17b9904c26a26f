/*
 * Declares loading a nullable AppState and saving one with a bool result.
 */
using TordaTix.Abstractions.Models;

namespace TordaTix.Abstractions.Contracts;

public interface ISettingsStore
{
    AppState? Load();

    bool Save(AppState state);
}
