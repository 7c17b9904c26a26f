using TordaTix.Abstractions.Contracts;

namespace TordaTix.Platform.Windows.Settings;

/// <summary>
/// Keeps the serialized licence token as plain text in license.token beside settings.json.
/// </summary>
public sealed class JsonLicenseTokenStore : ILicenseTokenStore
{
    private readonly string _filePath = DataFile.GetPath("license.token");

    public string? Load()
    {
        // An unreadable file looks the same to callers as no stored token.
        string? token = DataFile.ReadText(_filePath)?.Trim();
        return string.IsNullOrEmpty(token) ? null : token;
    }

    public bool Save(string serializedToken) => DataFile.WriteText(_filePath, serializedToken);

    public bool Delete() => DataFile.Delete(_filePath);
}
