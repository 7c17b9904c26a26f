using System.IO;
using System.Text.Json;
using TordaTix.Abstractions.Contracts;
using TordaTix.Abstractions.Models;

namespace TordaTix.Platform.Windows.Settings;

/// <summary>
/// Keeps the licence runtime state as license-runtime.json beside settings.json.
/// </summary>
public sealed class JsonLicenseRuntimeStateStore : ILicenseRuntimeStateStore
{
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true
    };

    private readonly string _filePath;

    /// <summary>
    /// Only the path is fixed here. The folder is created on the first Save.
    /// </summary>
    public JsonLicenseRuntimeStateStore()
    {
        _filePath = Path.Combine(JsonSettingsStore.GetDataDirectory(), "license-runtime.json");
    }

    public LicenseRuntimeState? Load()
    {
        try
        {
            if (!File.Exists(_filePath))
            {
                return null;
            }

            string json = File.ReadAllText(_filePath);
            return JsonSerializer.Deserialize<LicenseRuntimeState>(json, SerializerOptions);
        }
        catch
        {
            // An unreadable file looks the same to callers as no stored state.
            return null;
        }
    }

    public bool Save(LicenseRuntimeState state)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);

            string json = JsonSerializer.Serialize(state, SerializerOptions);
            string tempPath = _filePath + ".tmp";
            File.WriteAllText(tempPath, json);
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
