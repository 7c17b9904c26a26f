using System.IO;
using TordaTix.Abstractions.Contracts;

namespace TordaTix.Platform.Windows.Settings;

/// <summary>
/// Keeps the serialized licence token as plain text in license.token beside settings.json.
/// </summary>
public sealed class JsonLicenseTokenStore : ILicenseTokenStore
{
    private readonly string _filePath;

    /// <summary>
    /// Only the path is fixed here. The folder is created on the first Save.
    /// </summary>
    public JsonLicenseTokenStore()
    {
        _filePath = Path.Combine(JsonSettingsStore.GetDataDirectory(), "license.token");
    }

    public string? Load()
    {
        try
        {
            if (!File.Exists(_filePath))
            {
                return null;
            }

            string token = File.ReadAllText(_filePath).Trim();
            return token.Length == 0 ? null : token;
        }
        catch
        {
            // An unreadable file looks the same to callers as no stored token.
            return null;
        }
    }

    public bool Save(string serializedToken)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);

            string tempPath = _filePath + ".tmp";
            File.WriteAllText(tempPath, serializedToken);
            File.Move(tempPath, _filePath, true);

            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Deleting when nothing is stored succeeds.
    /// </summary>
    public bool Delete()
    {
        try
        {
            if (File.Exists(_filePath))
            {
                File.Delete(_filePath);
            }

            return true;
        }
        catch
        {
            return false;
        }
    }
}
