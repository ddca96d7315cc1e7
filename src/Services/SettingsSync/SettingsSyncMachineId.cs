/*
 * The operating system's id of this machine, read from where Linux and macOS keep it, and its hash,
 * so that the id itself never leaves the machine.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Galvolia.Api.Services.SettingsSync;

internal static class SettingsSyncMachineId
{
    public static string? Hash(string? machineId) => string.IsNullOrWhiteSpace(machineId)
        ? null
        : Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(machineId.Trim())));

    /// <summary><see langword="null"/> when the id cannot be read.</summary>
    public static string? Read()
    {
        foreach (string path in (string[])["/etc/machine-id", "/var/lib/dbus/machine-id"])
        {
            try
            {
                if (File.Exists(path))
                    return File.ReadAllText(path).Trim();
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
        }

        return null;
    }
}
