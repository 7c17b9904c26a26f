/*
 * Declares reading, refreshing and token-applying license snapshots, plus a Clear that returns a
 * bool.
 */
using TordaTix.Abstractions.Models;

namespace TordaTix.Abstractions.Contracts;

public interface ILicenseStateService
{
    LicenseStateSnapshot GetCurrent();

    LicenseStateSnapshot Refresh();

    LicenseStateSnapshot ApplyToken(string serializedToken);

    bool Clear();
}
