/*
 * Declares three string getters: a device hash, a device name and the system language.
 */
namespace TordaTix.Abstractions.Contracts;

public interface IDeviceFingerprintService
{
    string GetDeviceHash();

    string GetDeviceName();

    string GetSystemLanguage();
}
