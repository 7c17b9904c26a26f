/*
 * Declares load, save and delete of a serialized token string, where Load may return null.
 */
namespace TordaTix.Abstractions.Contracts;

public interface ILicenseTokenStore
{
    string? Load();

    bool Save(string serializedToken);

    bool Delete();
}
