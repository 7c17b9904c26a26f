using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using TordaTix.Abstractions.Contracts;

namespace TordaTix.Platform.Windows.Settings;

/// <summary>
/// Identifies this machine by a SHA-256 hash of its name, operating system family, user and,
/// where the system has one, its machine id. The OS version is left out, so an update keeps the
/// hash.
/// </summary>
public sealed class DeviceFingerprintService : IDeviceFingerprintService
{
    private const string MachineIdPath = "/etc/machine-id";

    public string GetDeviceHash()
    {
        string source = string.Join(
            "|",
            Environment.MachineName,
            Environment.OSVersion.Platform,
            Environment.UserName,
            ReadMachineId());
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(source)));
    }

    public string GetDeviceName() => Environment.MachineName;

    public string GetSystemLanguage() => CultureInfo.InstalledUICulture.Name;

    private static string ReadMachineId()
    {
        try
        {
            return File.Exists(MachineIdPath) ? File.ReadAllText(MachineIdPath).Trim() : string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }
}
