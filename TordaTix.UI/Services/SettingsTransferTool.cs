/*
 * Exports and imports AppSettings as indented JSON through the storage provider of the window's
 * top level. Each outcome is wrapped in a SettingsTransferResult rather than thrown. Both methods
 * check the provider before opening a picker. A dismissed picker gives Cancelled, and any
 * exception while picking, reading, writing or serializing gives Failed with the exception
 * message. Import returns the deserialized settings, while export returns only the file name.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using TordaTix.Abstractions.Models;
using System.Text.Json;

namespace TordaTix.UI.Services;

public sealed class SettingsTransferTool
{
    /// <summary>
    /// Indentation only affects writing, so import reads with otherwise default options.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// Used as the filter in both the save and the open picker.
    /// </summary>
    private static readonly FilePickerFileType JsonFileType = new("JSON")
    {
        Patterns = ["*.json"],
        MimeTypes = ["application/json"]
    };

    public async Task<SettingsTransferResult> ExportAsync(Window owner, AppSettings settings)
    {
        var storageProvider = TopLevel.GetTopLevel(owner)?.StorageProvider;
        // If the provider cannot save, the method fails before any dialog is shown.
        if (storageProvider is null || !storageProvider.CanSave)
        {
            return SettingsTransferResult.Failed("Storage provider is not available.");
        }

        try
        {
            var file = await storageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Export settings",
                SuggestedFileName = "tordatix-settings.json",
                DefaultExtension = "json",
                ShowOverwritePrompt = true,
                FileTypeChoices = [JsonFileType]
            });

            if (file is null)
            {
                return SettingsTransferResult.Cancelled();
            }

            await using var stream = await file.OpenWriteAsync();
            // Truncates the stream, so a shorter JSON body does not leave trailing bytes from an
            // overwritten file.
            stream.SetLength(0);
            await JsonSerializer.SerializeAsync(stream, settings, SerializerOptions);
            // Flushes before returning, so write errors reach the catch block instead of being
            // reported as success.
            await stream.FlushAsync();
            return SettingsTransferResult.Success(file.Name);
        }
        catch (Exception ex)
        {
            return SettingsTransferResult.Failed(ex.Message);
        }
    }

    public async Task<SettingsTransferResult> ImportAsync(Window owner)
    {
        var storageProvider = TopLevel.GetTopLevel(owner)?.StorageProvider;
        if (storageProvider is null || !storageProvider.CanOpen)
        {
            return SettingsTransferResult.Failed("Storage provider is not available.");
        }

        try
        {
            var files = await storageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Import settings",
                AllowMultiple = false,
                FileTypeFilter = [JsonFileType]
            });

            // AllowMultiple is false, so the list holds at most one file. It is empty when the
            // dialog is dismissed.
            var file = files.FirstOrDefault();
            if (file is null)
            {
                return SettingsTransferResult.Cancelled();
            }

            await using var stream = await file.OpenReadAsync();
            // A file containing the JSON literal null yields null here. Malformed JSON throws and
            // is caught below.
            var settings = await JsonSerializer.DeserializeAsync<AppSettings>(stream, SerializerOptions);
            return settings is null
                ? SettingsTransferResult.Failed("The selected file does not contain valid settings.")
                : SettingsTransferResult.Success(file.Name, settings);
        }
        catch (Exception ex)
        {
            return SettingsTransferResult.Failed(ex.Message);
        }
    }
}

/// <summary>
/// Settings is filled only by a successful import, and ErrorMessage only by Failed.
/// </summary>
public sealed record SettingsTransferResult(
    SettingsTransferStatus Status,
    string? FileName = null,
    AppSettings? Settings = null,
    string? ErrorMessage = null)
{
    public bool IsSuccess => Status == SettingsTransferStatus.Success;

    public bool IsCancelled => Status == SettingsTransferStatus.Cancelled;

    public static SettingsTransferResult Success(string fileName, AppSettings? settings = null)
        => new(SettingsTransferStatus.Success, fileName, settings);

    public static SettingsTransferResult Cancelled()
        => new(SettingsTransferStatus.Cancelled);

    /// <summary>
    /// The named argument leaves FileName and Settings null.
    /// </summary>
    public static SettingsTransferResult Failed(string errorMessage)
        => new(SettingsTransferStatus.Failed, ErrorMessage: errorMessage);
}

/// <summary>
/// How a settings export or import ended.
/// </summary>
public enum SettingsTransferStatus
{
    Success,
    Cancelled,
    Failed
}
