/*
 * Builds, parses, formats and checks licence keys that are bound to a machine id taken from an
 * activation request key. Signed keys start with CFE2, then an 8-digit yyyyMMdd expiry and a
 * Base32 ECDSA signature over a payload built from machine id and expiry. Verification rebuilds
 * that payload for this PC and checks the signature through LicenseSigning. Older CFE keys carry
 * an HMAC body and an expiry and can still be generated, parsed and formatted, but
 * ValidateLicenseKey and TryVerifyLicenseKeyForMachine refuse them. All parsing runs on a
 * normalised form without separators or lower case, so dashes and spaces in user input don't
 * matter.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace ControlFileExplorer.Licensing;

/// <summary>v2 licences: ECDSA signed keys only. Legacy HMAC keys are permanently rejected.</summary>
public static class LicenseKeyService
{
    /// <summary>
    /// HMAC key used by ComputeBody for the older key body.
    /// </summary>
    private static readonly byte[] Secret = Encoding.UTF8.GetBytes("REPLACE_WITH_LICENSE_KEY_SECRET");

    // Secret used only for protecting license.lic after activation (not the public activation key format).
    internal static readonly byte[] FileSigningKey = Encoding.UTF8.GetBytes("REPLACE_WITH_LICENSE_FILE_SECRET");

    /// <summary>Legacy keys must never unlock a v2 installation.</summary>
    public const bool AllowLegacyKeys = false;

    /// <summary>
    /// Extracts the machine id from the request key and returns a dashed key whose body is the
    /// first 8 bytes of an HMAC over machine id and expiry, in hex, followed by the expiry code.
    /// </summary>
    public static string GenerateLicenseKey(string activationRequestOrMachineId, DateTime expiresOnUtcDate)
    {
        if (!MachineIdentity.TryParseRequestKey(activationRequestOrMachineId, out var machineId))
            throw new ArgumentException("Invalid activation request key. Expected CFE-REQ-XXXXXXXX-... format.");

        var expiryCode = ToExpiryCode(expiresOnUtcDate);
        return FormatFromParts(ComputeBody(machineId, expiryCode), expiryCode);
    }

    public static string GenerateLicenseKeyForDuration(string activationRequestOrMachineId, int amount, string unit)
    {
        if (amount < 0)
            throw new ArgumentException("Duration cannot be negative.");
        // Zero means no end: the key gets a far-future expiry that DescribeExpiry shows as
        // perpetual.
        if (amount == 0)
            return GenerateLicenseKey(activationRequestOrMachineId, new DateTime(9999, 12, 31, 0, 0, 0, DateTimeKind.Utc));

        // Durations count from today's UTC date; months use AddMonths, so a one-month key issued
        // on the 31st ends on the last day of a shorter following month.
        var start = DateTime.UtcNow.Date;
        var expiry = unit.Trim().ToLowerInvariant() switch
        {
            "day" or "days" => start.AddDays(amount),
            "month" or "months" => start.AddMonths(amount),
            "year" or "years" => start.AddYears(amount),
            _ => throw new ArgumentException("Unit must be days, months, or years.")
        };
        return GenerateLicenseKey(activationRequestOrMachineId, expiry);
    }

    /// <summary>
    /// Signs the machine id plus expiry code with the private key and packs expiry and Base32
    /// signature into a dashed CFE2 key.
    /// </summary>
    public static string GenerateSignedLicenseKey(string activationRequestOrMachineId, DateTime expiresOnUtcDate, ECDsa privateKey)
    {
        if (!MachineIdentity.TryParseRequestKey(activationRequestOrMachineId, out var machineId))
            throw new ArgumentException("Invalid activation request key. Expected CFE-REQ-XXXXXXXX-... format.");

        var expiryCode = ToExpiryCode(expiresOnUtcDate);
        var signature = LicenseSigning.Sign(LicenseSigning.BuildPayload(machineId, expiryCode), privateKey);
        return FormatSignedKey(expiryCode, LicenseSigning.ToBase32(signature));
    }

    public static bool IsSignedFormat(string licenseKey)
        => NormalizeLicenseKey(licenseKey).StartsWith("CFE2", StringComparison.Ordinal);

    public static bool TryParseSignedKey(string licenseKey, out DateTime expiresOnUtcDate, out byte[] signature)
    {
        expiresOnUtcDate = DateTime.MinValue;
        signature = Array.Empty<byte>();
        var normalized = NormalizeLicenseKey(licenseKey);
        // After normalising, characters 0-3 are CFE2, 4-11 the expiry and 12 onward the signature,
        // so at least one signature character is required.
        if (!normalized.StartsWith("CFE2", StringComparison.Ordinal) || normalized.Length <= 12)
            return false;

        var expiryCode = normalized.Substring(4, 8);
        if (!DateTime.TryParseExact(expiryCode, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            return false;

        // Needs at least 64 decoded bytes; only the first 64 are returned as the signature.
        var raw = LicenseSigning.FromBase32(normalized.Substring(12));
        if (raw == null || raw.Length < 64)
            return false;

        expiresOnUtcDate = DateTime.SpecifyKind(date.Date, DateTimeKind.Utc);
        signature = raw[..64];
        return true;
    }

    /// <summary>
    /// Rebuilds the payload from this machine's id and the expiry read from the key, so a key made
    /// for another PC or one with an altered date fails the signature check.
    /// </summary>
    private static bool VerifySignedKey(string licenseKey, string machineId, out DateTime expiry, out string failure)
    {
        failure = string.Empty;
        if (!TryParseSignedKey(licenseKey, out expiry, out var signature))
        {
            failure = "Invalid licence key format.";
            return false;
        }

        var payload = LicenseSigning.BuildPayload(machineId, ToExpiryCode(expiry));
        if (!LicenseSigning.Verify(payload, signature))
        {
            failure = "Licence key is not valid for this machine." + Environment.NewLine +
                      "Copy the latest Activation Request Key from this PC, ask for a new licence key, and try again." + Environment.NewLine +
                      "This PC request key: " + MachineIdentity.GetActivationRequestKey();
            return false;
        }

        return true;
    }

    private static string FormatSignedKey(string expiryCode, string base32)
    {
        // Splits the signature text into dashed groups of 8, the last one possibly shorter; for
        // example 20 characters become groups of 8, 8 and 4.
        var sb = new StringBuilder("CFE2").Append('-').Append(expiryCode);
        for (var i = 0; i < base32.Length; i += 8)
            sb.Append('-').Append(base32, i, Math.Min(8, base32.Length - i));
        return sb.ToString();
    }

    public static bool TryParseLicenseKey(string licenseKey, out string bodyHex, out DateTime expiresOnUtcDate)
    {
        bodyHex = string.Empty;
        expiresOnUtcDate = DateTime.MinValue;

        var normalized = NormalizeLicenseKey(licenseKey);
        // Older layout after normalising: CFE, then 16 hex characters at positions 3-18 and the
        // expiry at 19-26, so at least 27 characters are needed.
        if (!normalized.StartsWith("CFE", StringComparison.Ordinal) || normalized.Length < 27)
            return false;

        bodyHex = normalized.Substring(3, 16);
        var expiryCode = normalized.Substring(19, 8);
        if (!DateTime.TryParseExact(expiryCode, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            return false;

        expiresOnUtcDate = DateTime.SpecifyKind(date.Date, DateTimeKind.Utc);
        // The expiry is parsed before the hex check, so with a non-hex body the out date can be
        // set while the method returns false.
        return bodyHex.Length == 16 && bodyHex.All(IsHexChar);
    }

    public static bool ValidateLicenseKey(string licenseKey, string? activationRequestOrMachineId, out DateTime expiresOnUtcDate, out string failureReason)
    {
        expiresOnUtcDate = DateTime.MinValue;
        failureReason = string.Empty;

        try
        {
            // An empty request falls back to this PC's own activation request key.
            var request = string.IsNullOrWhiteSpace(activationRequestOrMachineId)
                ? MachineIdentity.GetActivationRequestKey()
                : activationRequestOrMachineId;
            if (!MachineIdentity.TryParseRequestKey(request, out var machineId))
            {
                failureReason = "Invalid machine / activation request key.";
                return false;
            }

            if (IsSignedFormat(licenseKey))
            {
                if (!VerifySignedKey(licenseKey, machineId, out expiresOnUtcDate, out failureReason))
                    return false;
            }
            else
            {
                // Any key without the CFE2 prefix is refused here whatever its body holds.
                failureReason = "This licence key is in the old format, which is no longer accepted." + Environment.NewLine +
                                "Ask for a replacement key for this PC.";
                return false;
            }

            // The comparison is on UTC dates, so a key still works through its whole expiry day
            // and fails from the next day.
            if (DateTime.UtcNow.Date > expiresOnUtcDate.Date)
            {
                failureReason = $"License expired on {expiresOnUtcDate:yyyy-MM-dd} (UTC).";
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            // Exceptions, for example from machine identification, become a false result with the
            // exception message as the reason.
            failureReason = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Performs the same machine and signature checks as ValidateLicenseKey but has no expiry test,
    /// so an expired key still returns true along with its date; callers use this to tell expired
    /// keys from invalid ones.
    /// </summary>
    public static bool TryVerifyLicenseKeyForMachine(
        string licenseKey,
        string? activationRequestOrMachineId,
        out DateTime expiresOnUtcDate,
        out string failureReason)
    {
        expiresOnUtcDate = DateTime.MinValue;
        failureReason = string.Empty;

        try
        {
            var request = string.IsNullOrWhiteSpace(activationRequestOrMachineId)
                ? MachineIdentity.GetActivationRequestKey()
                : activationRequestOrMachineId;
            if (!MachineIdentity.TryParseRequestKey(request, out var machineId))
            {
                failureReason = "Invalid machine / activation request key.";
                return false;
            }

            if (IsSignedFormat(licenseKey))
                return VerifySignedKey(licenseKey, machineId, out expiresOnUtcDate, out failureReason);

            failureReason = "This licence key is in the old format, which is no longer accepted.";
            return false;
        }
        catch (Exception ex)
        {
            failureReason = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Upper-cases the input and keeps only ASCII letters and digits; null gives an empty string,
    /// and for example 'cfe2-ab cd' becomes 'CFE2ABCD'.
    /// </summary>
    public static string NormalizeLicenseKey(string? input)
        => new(((input ?? string.Empty).ToUpperInvariant()).Where(static c => char.IsAsciiLetterOrDigit(c)).ToArray());

    /// <summary>
    /// Re-dashes a key into its canonical layout; input that can't be parsed is returned trimmed
    /// and otherwise unchanged.
    /// </summary>
    public static string FormatLicenseKey(string? input)
    {
        if (IsSignedFormat(input!))
        {
            var normalized = NormalizeLicenseKey(input);
            return normalized.Length > 12 ? FormatSignedKey(normalized.Substring(4, 8), normalized.Substring(12)) : (input?.Trim() ?? string.Empty);
        }

        if (!TryParseLicenseKey(input!, out var body, out var expiry))
            return input?.Trim() ?? string.Empty;
        return FormatFromParts(body, ToExpiryCode(expiry));
    }

    public static bool TryGetExpiry(string licenseKey, out DateTime expiresOnUtcDate)
    {
        if (IsSignedFormat(licenseKey))
            return TryParseSignedKey(licenseKey, out expiresOnUtcDate, out _);

        return TryParseLicenseKey(licenseKey, out _, out expiresOnUtcDate);
    }

    public static string DescribeExpiry(DateTime expiresOnUtcDate)
    {
        // Any expiry in year 9999 counts as perpetual, which matches the keys made for a zero
        // duration.
        if (expiresOnUtcDate.Date >= new DateTime(9999, 1, 1))
            return "Never (perpetual)";

        // Whole UTC days are counted, so on the expiry day itself the result is 0 and still reads
        // as not expired.
        var days = (expiresOnUtcDate.Date - DateTime.UtcNow.Date).Days;
        return days >= 0
            ? $"Expires {expiresOnUtcDate:yyyy-MM-dd} ({days} day(s) left)"
            : $"Expired on {expiresOnUtcDate:yyyy-MM-dd}";
    }

    private static string ComputeBody(string machineId, string expiryCode)
    {
        // The machine id is upper-cased before hashing, so ids that differ only in case give the
        // same body; only 8 of the 32 HMAC bytes are kept, which gives 16 hex characters.
        var message = Encoding.UTF8.GetBytes($"CFE|{machineId.ToUpperInvariant()}|{expiryCode}");
        var mac = HMACSHA256.HashData(Secret, message).AsSpan(0, 8);
        return Convert.ToHexString(mac);
    }

    private static string ToExpiryCode(DateTime expiresOnUtcDate) => expiresOnUtcDate.Date.ToString("yyyyMMdd", CultureInfo.InvariantCulture);

    private static string FormatFromParts(string bodyHex, string expiryCode)
    {
        var body = bodyHex.ToUpperInvariant();
        // Splits the 16-character body into four groups of 4, followed by the expiry code.
        return $"CFE-{body.Substring(0, 4)}-{body.Substring(4, 4)}-{body.Substring(8, 4)}-{body.Substring(12, 4)}-{expiryCode}";
    }

    private static bool IsHexChar(char c)
        => (c >= '0' && c <= '9') || (c >= 'A' && c <= 'F') || (c >= 'a' && c <= 'f');
}
