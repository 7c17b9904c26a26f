/*
 * Declares load, save and delete for LicenseRuntimeState, where Load may return null.
 */
using TordaTix.Abstractions.Models;

namespace TordaTix.Abstractions.Contracts;

public interface ILicenseRuntimeStateStore
{
    LicenseRuntimeState? Load();

    bool Save(LicenseRuntimeState state);

    bool Delete();
}
