using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace ControlFileExplorer.Licensing;

/// <summary>This PC's machine id, read once through WMI from its motherboard, system and drive, and its Activation Request Key.</summary>
public static class MachineIdentity
{
    private const string RequestPrefix = "CFEREQ";

    private static readonly Lazy<(string MachineId, bool ReadFailed)> Identity = new(ReadIdentity);

    /// <summary>This build's machine-id formula is the one its CFELIC02 licence files were made with.</summary>
    public const bool FormulaUpgraded = false;

    public static bool HardwareReadFailed => Identity.Value.ReadFailed;

    public static string GetMachineId() => Identity.Value.MachineId;

    public static string GetActivationRequestKey()
    {
        var id = GetMachineId();
        return $"CFE-REQ-{id.Substring(0, 8)}-{id.Substring(8, 8)}-{id.Substring(16, 8)}-{id.Substring(24, 8)}";
    }

    public static bool TryParseRequestKey(string input, out string machineId)
    {
        var normalized = NormalizeRequestKey(input);
        if (normalized.StartsWith(RequestPrefix, StringComparison.Ordinal))
            normalized = normalized.Substring(RequestPrefix.Length);

        var valid = normalized.Length == 32 && normalized.All(Uri.IsHexDigit);
        machineId = valid ? normalized : string.Empty;
        return valid;
    }

    public static string NormalizeRequestKey(string? input) => LicenseKeyService.NormalizeLicenseKey(input);

    public static string NormalizeMachineId(string? input) => LicenseKeyService.NormalizeLicenseKey(input);

    private static (string, bool) ReadIdentity()
    {
        var failed = false;
        string Read(string wmiClass, string property)
        {
            try
            {
                using var searcher = new ManagementObjectSearcher($"SELECT {property} FROM {wmiClass}");
                using var results = searcher.Get();
                foreach (var item in results)
                {
                    var value = item[property]?.ToString()?.Trim();
                    if (!string.IsNullOrEmpty(value))
                        return value;
                }
            }
            catch
            {
                failed = true;
            }

            return string.Empty;
        }

        var board = Read("Win32_BaseBoard", "SerialNumber");
        var system = Read("Win32_ComputerSystemProduct", "UUID");
        var drive = Read("Win32_DiskDrive", "SerialNumber");
        failed |= board.Length + system.Length + drive.Length == 0;

        var hash = SHA256.HashData(Encoding.UTF8.GetBytes($"{board}|{system}|{drive}"));
        return (Convert.ToHexString(hash, 0, 16), failed);
    }
}
