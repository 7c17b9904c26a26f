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

    private readonly string _filePath = DataFile.GetPath("diagnostics.json");
    private readonly object _sync = new();

    public DiagnosticsPersistentState Load()
    {
        try
        {
            string? json = DataFile.ReadText(_filePath);
            return (json is null ? null : JsonSerializer.Deserialize<DiagnosticsPersistentState>(json, SerializerOptions)) ??
                   new DiagnosticsPersistentState();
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
            return DataFile.WriteText(_filePath, JsonSerializer.Serialize(state, SerializerOptions));
        }
    }
}
