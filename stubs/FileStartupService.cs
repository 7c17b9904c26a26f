// Stand-in for Windows "start with system" (the registry's Run key): the choice is kept in a file
// in the application-data folder, and nothing starts the program.
using TordaTix.Abstractions.Contracts;

namespace TordaTix.Stubs;

/// <summary>
/// Enabled while the file startup.enabled exists in the folder.
/// </summary>
public sealed class FileStartupService : IStartupService
{
    private readonly string _filePath;

    public FileStartupService(string? directory = null)
    {
        directory ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TordaTix");
        _filePath = Path.Combine(directory, "startup.enabled");
    }

    public bool IsEnabled() => File.Exists(_filePath);

    public bool Enable()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            File.WriteAllText(_filePath, string.Empty);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public bool Disable()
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
