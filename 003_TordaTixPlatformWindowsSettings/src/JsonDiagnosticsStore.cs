using System.IO;
using System.Text.Json;
using TordaTix.Abstractions.Contracts;
using TordaTix.Abstractions.Models;

namespace TordaTix.Platform.Windows.Settings;

/// <summary>
/// Keeps the diagnostics state as diagnostics.json beside settings.json.
/// </summary>
public sealed class JsonDiagnosticsStore : IDiagnosticsStore
{
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true
    };

    private readonly string _filePath;
    private readonly object _sync = new();

    /// <summary>
    /// Only the path is fixed here. The folder is created on the first Save.
    /// </summary>
    public JsonDiagnosticsStore()
    {
        _filePath = Path.Combine(JsonSettingsStore.GetDataDirectory(), "diagnostics.json");
    }

    public DiagnosticsPersistentState Load()
    {
        try
        {
            if (!File.Exists(_filePath))
            {
                return new DiagnosticsPersistentState();
            }

            string json = File.ReadAllText(_filePath);
            return JsonSerializer.Deserialize<DiagnosticsPersistentState>(json, SerializerOptions) ?? new DiagnosticsPersistentState();
        }
        catch
        {
            // A file that cannot be read or parsed starts diagnostics over, like a missing one.
            return new DiagnosticsPersistentState();
        }
    }

    /// <summary>
    /// The diagnostics service saves from a background task as well as from its own thread, so
    /// saves take turns on the shared side file.
    /// </summary>
    public bool Save(DiagnosticsPersistentState state)
    {
        lock (_sync)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);

                string json = JsonSerializer.Serialize(state, SerializerOptions);
                string tempPath = _filePath + ".tmp";
                File.WriteAllText(tempPath, json);
                // As with settings.json, an interrupted write leaves the previous file intact.
                File.Move(tempPath, _filePath, true);

                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
