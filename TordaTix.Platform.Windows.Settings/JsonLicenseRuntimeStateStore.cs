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

    private readonly string _filePath = DataFile.GetPath("license-runtime.json");

    public LicenseRuntimeState? Load()
    {
        try
        {
            string? json = DataFile.ReadText(_filePath);
            return json is null ? null : JsonSerializer.Deserialize<LicenseRuntimeState>(json, SerializerOptions);
        }
        catch
        {
            // An unparsable file looks the same to callers as no stored state.
            return null;
        }
    }

    public bool Save(LicenseRuntimeState state) =>
        DataFile.WriteText(_filePath, JsonSerializer.Serialize(state, SerializerOptions));

    public bool Delete() => DataFile.Delete(_filePath);
}
