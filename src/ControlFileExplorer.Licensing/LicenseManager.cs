/*
 * Keeps the activation state in an encrypted licence file and answers whether this PC is licensed.
 * The constructor and Refresh call Load, which decrypts the file, checks the HMAC over its fields
 * and verifies the key again for this machine. When any of that fails, Load falls back to an
 * empty, unactivated record and leaves a message in loadWarning for the UI. TryActivate validates
 * a new key, builds and signs a fresh LicenseInfo and writes it encrypted. A plain JSON licence
 * next to the file is migrated when found and then deleted, while unreadable or superseded files
 * are renamed aside rather than deleted.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ControlFileExplorer.Licensing;

/// <summary>
/// Serialised as JSON inside the encrypted file; every property except Signature feeds
/// ComputeSignature, so changing any of them after signing makes HasValidFileSignature fail.
/// </summary>
public sealed class LicenseInfo
{
    public bool IsActivated { get; set; }
    public string MachineId { get; set; } = string.Empty;
    public string RequestKey { get; set; } = string.Empty;
    public string LicenseKey { get; set; } = string.Empty;
    public string ActivatedUtc { get; set; } = string.Empty;
    public string ExpiresUtc { get; set; } = string.Empty;
    public string Product { get; set; } = "ControlFile Explorer";
    public string Signature { get; set; } = string.Empty;
}

public sealed class LicenseManager
{
    private readonly string licensePath;
    /// <summary>
    /// Path of the older plain JSON licence: the licence path with a .json extension, or the
    /// licence path itself when it already ends in .json.
    /// </summary>
    private readonly string legacyJsonPath;
    private LicenseInfo current;
    /// <summary>
    /// Message for the UI from the last Load or migration; cleared at the start of each Load and
    /// after a successful activation.
    /// </summary>
    private string? loadWarning;

    public LicenseManager(string licenseFilePath)
    {
        licensePath = licenseFilePath;
        legacyJsonPath = Path.ChangeExtension(licenseFilePath, ".json");
        if (string.Equals(Path.GetExtension(licenseFilePath), ".json", StringComparison.OrdinalIgnoreCase))
            legacyJsonPath = licenseFilePath;

        // Loads in the constructor, so creating a manager can read, migrate, rename or rewrite
        // licence files.
        current = Load();
    }

    public LicenseInfo Current => current;
    public string? LoadWarning => loadWarning;

    /// <summary>
    /// Checked again on every read: activation flag and key, then file signature, then the stored
    /// request key against this PC's current one, then full key validation including expiry.
    /// </summary>
    public bool IsLicensed
    {
        get
        {
            if (!current.IsActivated || string.IsNullOrWhiteSpace(current.LicenseKey))
                return false;
            if (!HasValidFileSignature(current))
                return false;

            var machineId = MachineIdentity.GetActivationRequestKey();
            // An empty stored request key skips this comparison; ValidateLicenseKey still binds
            // the key to this machine.
            if (!string.IsNullOrWhiteSpace(current.RequestKey) &&
                !MachineIdentity.NormalizeRequestKey(current.RequestKey).Equals(MachineIdentity.NormalizeRequestKey(machineId), StringComparison.OrdinalIgnoreCase))
                return false;

            return LicenseKeyService.ValidateLicenseKey(current.LicenseKey, machineId, out _, out _);
        }
    }

    /// <summary>
    /// True only for a record with a valid signature and a key valid for this machine whose date
    /// has passed; TryActivate uses it to word its message as a renewal.
    /// </summary>
    public bool IsExpiredButPresent
    {
        get
        {
            if (!current.IsActivated || string.IsNullOrWhiteSpace(current.LicenseKey))
                return false;
            if (!HasValidFileSignature(current))
                return false;

            if (!LicenseKeyService.TryVerifyLicenseKeyForMachine(current.LicenseKey, ActivationRequestKey, out var expiry, out _))
                return false;
            return DateTime.UtcNow.Date > expiry.Date;
        }
    }

    public DateTime? ExpiryUtcDate
    {
        get
        {
            // Parsed straight from the key text without signature or machine checks, so a date can
            // be shown even for an invalid licence.
            return LicenseKeyService.TryGetExpiry(current.LicenseKey, out var expiry) ? expiry.Date : null;
        }
    }

    public string ActivationRequestKey => MachineIdentity.GetActivationRequestKey();

    public string StatusText
    {
        get
        {
            // A hardware read failure is reported before anything else because every later check
            // depends on the machine id.
            if (MachineIdentity.HardwareReadFailed)
                return "This PC could not be identified, so the licence cannot be checked right now. Windows could not report the motherboard, system or drive details (the WMI service did not answer). Your licence file has not been changed or removed — restart the PC and open the app again. If it keeps happening, run \"winmgmt /verifyrepository\" from an administrator command prompt.";

            // A load warning replaces the plain not-activated text only when there is no active
            // licence.
            if (!string.IsNullOrWhiteSpace(loadWarning) && (!current.IsActivated || string.IsNullOrWhiteSpace(current.LicenseKey)))
                return loadWarning;

            if (!current.IsActivated || string.IsNullOrWhiteSpace(current.LicenseKey))
                return "Not activated — nearly everything still works. A license is needed only for Duplicates, Organize, Multi-Rename, Disk Space, Version Control and Folder Builder.";

            if (!HasValidFileSignature(current))
                return "License file was modified or is invalid. Paste a valid license key to activate again.";

            if (!LicenseKeyService.TryVerifyLicenseKeyForMachine(current.LicenseKey, ActivationRequestKey, out var expiry, out var reason))
                return "License invalid: " + reason;

            // Expired counts from the day after the expiry date, in UTC.
            if (DateTime.UtcNow.Date > expiry.Date)
                return $"License expired on {expiry:yyyy-MM-dd} (UTC). Browsing and Search still work. Paste a new license key below to renew.";

            return "Activated — " + LicenseKeyService.DescribeExpiry(expiry);
        }
    }

    public bool TryActivate(string licenseKey, out string message)
    {
        if (MachineIdentity.HardwareReadFailed)
        {
            message = "This PC could not be identified, so the licence cannot be checked right now. Windows could not report the motherboard, system or drive details (the WMI service did not answer). Your licence file has not been changed or removed — restart the PC and open the app again. If it keeps happening, run \"winmgmt /verifyrepository\" from an administrator command prompt.";
            return false;
        }

        // Binds the new record to this PC's current request key.
        var machineId = ActivationRequestKey;
        if (!LicenseKeyService.ValidateLicenseKey(licenseKey, machineId, out var expiry, out var failure))
        {
            message = failure;
            return false;
        }

        // Both flags are read from the old record before it is replaced.
        var wasReplacing = IsExpiredButPresent;
        var hadPriorLicense = current.IsActivated && !string.IsNullOrWhiteSpace(current.LicenseKey);

        current = new LicenseInfo
        {
            IsActivated = true,
            MachineId = MachineIdentity.GetMachineId(),
            RequestKey = machineId,
            LicenseKey = LicenseKeyService.FormatLicenseKey(licenseKey),
            ActivatedUtc = DateTime.UtcNow.ToString("O"),
            ExpiresUtc = expiry.ToString("O"),
            Product = "ControlFile Explorer"
        };
        // The signature is computed after every other field is set because it covers all of them.
        current.Signature = ComputeSignature(current);
        Save();
        loadWarning = null;
        // The old JSON file is removed only after the encrypted file has been written.
        TryRemoveLegacyJson();

        message = wasReplacing || hadPriorLicense
            ? "License renewed successfully. " + LicenseKeyService.DescribeExpiry(expiry)
            : "License activated successfully. " + LicenseKeyService.DescribeExpiry(expiry);
        return true;
    }

    public void Refresh()
    {
        current = Load();
    }

    /// <summary>
    /// Checks in order: a current file that decrypts is validated; otherwise a hardware failure
    /// returns empty and leaves the file alone; otherwise a changed formula or the older header
    /// sets the file aside as superseded; otherwise it is set aside as tampered and the JSON
    /// fallback is tried. With no licence file at all, only the JSON file is tried.
    /// </summary>
    private LicenseInfo Load()
    {
        loadWarning = null;
        try
        {
            if (File.Exists(licensePath))
            {
                var fileData = File.ReadAllBytes(licensePath);
                // A wrong header, failed decryption or null content all lead into the recovery
                // branches below.
                if (!LicenseFileCrypto.LooksEncrypted(fileData) || !LicenseFileCrypto.TryDecrypt(fileData, out var decrypted) || decrypted == null)
                {
                    if (MachineIdentity.HardwareReadFailed)
                    {
                        loadWarning = "This PC could not be identified, so the licence cannot be checked right now. Windows could not report the motherboard, system or drive details (the WMI service did not answer). Your licence file has not been changed or removed — restart the PC and open the app again. If it keeps happening, run \"winmgmt /verifyrepository\" from an administrator command prompt.";
                        return CreateEmpty();
                    }

                    if (MachineIdentity.FormulaUpgraded || LicenseFileCrypto.IsSupersededFormat(fileData))
                    {
                        loadWarning = "This update changed how your licence is stored on this PC, so a licence activated before the update must be activated once more. Nothing is wrong with your licence and your previous file has been kept as a backup. Paste your licence key below to activate again — if it is refused, send the Activation Request Key shown above to Telrerex Lannelio and ask for a replacement key for this PC.";
                        TrySetAsideFile(licensePath, "superseded");
                        return CreateEmpty();
                    }

                    loadWarning = "Encrypted license file (.lic) is invalid or was tampered with. Paste a valid license key to activate again.";
                    TrySetAsideFile(licensePath, "tampered");
                    // After the bad file is set aside, a JSON file may still provide a licence.
                    return TryLoadAndMigrateLegacyJson() ?? CreateEmpty();
                }

                return ValidateLoadedInfo(decrypted, migratedFromLegacy: false);
            }

            // One-time upgrade from old plain-text license.json
            var migrated = TryLoadAndMigrateLegacyJson();
            return migrated ?? CreateEmpty();
        }
        catch
        {
            // Any read error gives an empty record without renaming the file.
            loadWarning = "Could not read license file. Activate again if needed.";
            return CreateEmpty();
        }
    }

    /// <summary>
    /// Returns null when there is no JSON file or it can't be read. Otherwise returns the validated
    /// record, saving it encrypted and deleting the JSON only when it ended up activated with a
    /// valid signature.
    /// </summary>
    private LicenseInfo? TryLoadAndMigrateLegacyJson()
    {
        try
        {
            if (!File.Exists(legacyJsonPath))
                return null;

            var legacyInfo = JsonSerializer.Deserialize<LicenseInfo>(File.ReadAllText(legacyJsonPath));
            if (legacyInfo == null)
                return null;

            var validated = ValidateLoadedInfo(legacyInfo, migratedFromLegacy: true);
            if (validated.IsActivated && !string.IsNullOrWhiteSpace(validated.LicenseKey) && HasValidFileSignature(validated))
            {
                Save(validated);
                TryRemoveLegacyJson();
                // Keeps a more specific warning that ValidateLoadedInfo may already have set.
                if (string.IsNullOrWhiteSpace(loadWarning))
                    loadWarning = "Previous license.json was converted to an encrypted license.lic file.";
            }

            return validated;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Unsigned records come from before file signing: if the key still verifies for this PC, they
    /// are refreshed with current machine details, signed, saved encrypted and returned. Signed
    /// records must match their signature and verify for this machine, otherwise an empty record is
    /// returned. Expiry alone doesn't reject a record here; IsLicensed applies it.
    /// </summary>
    private LicenseInfo ValidateLoadedInfo(LicenseInfo info, bool migratedFromLegacy)
    {
        if (string.IsNullOrWhiteSpace(info.Signature))
        {
            // Legacy license.json before signing existed
            if (string.IsNullOrWhiteSpace(info.LicenseKey) || !info.IsActivated)
                return CreateEmpty();

            if (!LicenseKeyService.TryVerifyLicenseKeyForMachine(info.LicenseKey, MachineIdentity.GetActivationRequestKey(), out var oldExpiry, out var oldReason))
            {
                loadWarning = MachineIdentity.HardwareReadFailed
                    ? "This PC could not be identified, so the licence cannot be checked right now. Windows could not report the motherboard, system or drive details (the WMI service did not answer). Your licence file has not been changed or removed — restart the PC and open the app again. If it keeps happening, run \"winmgmt /verifyrepository\" from an administrator command prompt."
                    : "Existing license file did not match this PC and was ignored. Activate with a new key.";
                return CreateEmpty();
            }

            // Overwrites the machine fields with this PC's values before signing, so the saved
            // record matches what IsLicensed compares.
            info.MachineId = MachineIdentity.GetMachineId();
            info.RequestKey = MachineIdentity.GetActivationRequestKey();
            info.LicenseKey = LicenseKeyService.FormatLicenseKey(info.LicenseKey);
            info.ExpiresUtc = oldExpiry.ToString("O");
            if (string.IsNullOrWhiteSpace(info.ActivatedUtc))
                info.ActivatedUtc = DateTime.UtcNow.ToString("O");
            info.Product = "ControlFile Explorer";
            info.IsActivated = true;
            info.Signature = ComputeSignature(info);
            Save(info);
            TryRemoveLegacyJson();
            // The expired case wins over the migration wording, so the user is told to renew.
            loadWarning = DateTime.UtcNow.Date > oldExpiry.Date
                ? "Previous license was upgraded to encrypted .lic. It is expired — paste a new key to renew."
                : migratedFromLegacy
                    ? "Previous license.json was upgraded to encrypted license.lic."
                    : "Previous license file was upgraded and secured.";
            return info;
        }

        // On a signature mismatch the licence file is renamed aside as tampered and an empty
        // record is used.
        if (!HasValidFileSignature(info))
        {
            loadWarning = "License file was edited or corrupted and cannot be trusted. Paste a valid license key to activate again.";
            TrySetAsideFile(licensePath, "tampered");
            return CreateEmpty();
        }

        // A key for another machine or a hardware failure leaves the file in place and uses an
        // empty record for this session.
        if (!LicenseKeyService.TryVerifyLicenseKeyForMachine(info.LicenseKey, MachineIdentity.GetActivationRequestKey(), out var expiry, out var failure))
        {
            loadWarning = MachineIdentity.HardwareReadFailed
                ? "This PC could not be identified, so the licence cannot be checked right now. Windows could not report the motherboard, system or drive details (the WMI service did not answer). Your licence file has not been changed or removed — restart the PC and open the app again. If it keeps happening, run \"winmgmt /verifyrepository\" from an administrator command prompt."
                : "License file is for a different machine. Activate with a key for this PC.";
            return CreateEmpty();
        }

        return info;
    }

    private void Save()
    {
        Save(current);
    }

    /// <summary>
    /// Read-only is cleared first because File.WriteAllBytes can't overwrite a read-only file;
    /// afterwards the file is marked read-only and hidden again.
    /// </summary>
    private void Save(LicenseInfo info)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(licensePath)!);

        try
        {
            if (File.Exists(licensePath))
                File.SetAttributes(licensePath, FileAttributes.Normal);
        }
        catch
        {
            // Ignore if read-only flags are missing
        }

        var encrypted = LicenseFileCrypto.Encrypt(info);
        File.WriteAllBytes(licensePath, encrypted);

        // Mild resistance to casual deletion; not a substitute for file encryption.
        try
        {
            File.SetAttributes(licensePath, File.GetAttributes(licensePath) | FileAttributes.ReadOnly | FileAttributes.Hidden);
        }
        catch
        {
            // Ignore
        }
    }

    private void TryRemoveLegacyJson()
    {
        try
        {
            if (!File.Exists(legacyJsonPath))
                return;
            // Guards the case where the licence path is itself the .json file, so the licence just
            // written isn't deleted.
            if (string.Equals(legacyJsonPath, licensePath, StringComparison.OrdinalIgnoreCase))
                return;

            File.SetAttributes(legacyJsonPath, FileAttributes.Normal);
            File.Delete(legacyJsonPath);
        }
        catch
        {
            // Ignore: old plain-text file may remain read-only
        }
    }

    private static void TrySetAsideFile(string path, string reason)
    {
        try
        {
            if (!File.Exists(path))
                return;

            File.SetAttributes(path, FileAttributes.Normal);
            // The backup name adds the reason and a UTC timestamp to the second, as in
            // license.lic.tampered-yyyyMMddHHmmss.bak; overwrite replaces a backup made in the
            // same second.
            var backup = $"{path}.{reason}-{DateTime.UtcNow:yyyyMMddHHmmss}.bak";
            File.Move(path, backup, overwrite: true);
        }
        catch
        {
            // Keep original file if rename fails.
        }
    }

    /// <summary>
    /// Recomputes the HMAC from the current fields and compares it to the stored value,
    /// case-insensitively and after trimming, byte by byte in fixed time once the lengths match.
    /// </summary>
    private static bool HasValidFileSignature(LicenseInfo info)
    {
        if (info == null || string.IsNullOrWhiteSpace(info.Signature))
            return false;

        var expected = ComputeSignature(info).Trim().ToUpperInvariant();
        var actual = info.Signature.Trim().ToUpperInvariant();
        if (expected.Length != actual.Length)
            return false;

        return CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(expected),
            Encoding.ASCII.GetBytes(actual));
    }

    private static string ComputeSignature(LicenseInfo info)
    {
        // Fields are normalised before joining, so dashes or letter case in keys and ids and
        // surrounding spaces don't change the HMAC; Signature itself is left out. The result is 64
        // upper-case hex characters.
        var material = string.Join(
            "|",
            "CFE-LICENSE-FILE-V1",
            info.IsActivated ? "1" : "0",
            MachineIdentity.NormalizeMachineId(info.MachineId),
            MachineIdentity.NormalizeRequestKey(info.RequestKey),
            LicenseKeyService.NormalizeLicenseKey(info.LicenseKey),
            (info.ActivatedUtc ?? string.Empty).Trim(),
            (info.ExpiresUtc ?? string.Empty).Trim(),
            (info.Product ?? string.Empty).Trim());

        var key = LicenseKeyService.FileSigningKey;
        var payload = Encoding.UTF8.GetBytes(material);
        var hash = HMACSHA256.HashData(key, payload);
        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// Not activated, but filled with this PC's ids so the UI can still show the request key.
    /// </summary>
    private LicenseInfo CreateEmpty() => new()
    {
        IsActivated = false,
        MachineId = MachineIdentity.GetMachineId(),
        RequestKey = MachineIdentity.GetActivationRequestKey()
    };
}
