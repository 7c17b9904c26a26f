using System.IO;

namespace TordaTix.Platform.Windows.Settings;

/// <summary>
/// The file access that the stores beside settings.json share: a missing or unreadable file reads
/// as null, a write goes through a side file as in JsonSettingsStore, and no call throws.
/// </summary>
internal static class DataFile
{
    /// <summary>
    /// Only the path is fixed here. The folder is created on the first write.
    /// </summary>
    public static string GetPath(string fileName) => Path.Combine(JsonSettingsStore.GetDataDirectory(), fileName);

    public static string? ReadText(string path)
    {
        try
        {
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }
        catch
        {
            return null;
        }
    }

    public static bool WriteText(string path, string text)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);

            string tempPath = path + ".tmp";
            File.WriteAllText(tempPath, text);
            // An interrupted write leaves the previous file intact.
            File.Move(tempPath, path, true);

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
    public static bool Delete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }

            return true;
        }
        catch
        {
            return false;
        }
    }
}
