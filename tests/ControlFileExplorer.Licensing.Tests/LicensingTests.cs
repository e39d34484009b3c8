using System.Security.Cryptography;
using System.Text.Json;

namespace ControlFileExplorer.Licensing.Tests;

public sealed class LicensingTests : IDisposable
{
    // Another PC's request key, so that old-format keys are the same on every machine.
    private const string FixedRequestKey = "CFE-REQ-00112233-44556677-8899AABB-CCDDEEFF";

    private readonly string folder = Directory.CreateTempSubdirectory("cfe-licensing-").FullName;

    public void Dispose() => Directory.Delete(folder, recursive: true);

    // Signed with a key made here, not the product's, so the licence check refuses it.
    private static string SignedByThrowawayKey()
    {
        using var throwaway = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return LicenseKeyService.GenerateSignedLicenseKey(MachineIdentity.GetActivationRequestKey(), new DateTime(2030, 1, 31), throwaway);
    }

    [Fact]
    public void ActivationRequestKey_IsThisPcsKeyAndGivesBackItsMachineId()
    {
        var requestKey = new LicenseManager(Path.Combine(folder, "license.lic")).ActivationRequestKey;

        Assert.Equal(MachineIdentity.GetActivationRequestKey(), requestKey);
        Assert.StartsWith("CFE-REQ-", requestKey);
        Assert.True(MachineIdentity.TryParseRequestKey(requestKey.Replace("-", "").ToLowerInvariant(), out var machineId));
        Assert.Equal(MachineIdentity.GetMachineId(), machineId);
    }

    [Fact]
    public void GenerateSignedLicenseKey_GivesBackExpiryAndTheIssuersSignature()
    {
        using var issuer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var key = LicenseKeyService.GenerateSignedLicenseKey(MachineIdentity.GetActivationRequestKey(), new DateTime(2030, 1, 31), issuer);
        var typed = key.Replace("-", "").ToLowerInvariant();

        Assert.StartsWith("CFE2-20300131-", key);
        Assert.Equal(2 + 13, key.Split('-').Length);
        Assert.True(LicenseKeyService.TryParseSignedKey(typed, out var expiry, out var signature));
        Assert.Equal(new DateTime(2030, 1, 31), expiry);
        Assert.True(issuer.VerifyData(LicenseSigning.BuildPayload(MachineIdentity.GetMachineId(), "20300131"), signature,
            HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
        Assert.Equal(key, LicenseKeyService.FormatLicenseKey(typed));
    }

    [Fact]
    public void GenerateLicenseKey_IssuesOldFormatKeysThatParseBack()
    {
        var key = LicenseKeyService.GenerateLicenseKey(FixedRequestKey, new DateTime(2031, 5, 6));
        Assert.Matches("^CFE(-[0-9A-F]{4}){4}-20310506$", key);
        Assert.True(LicenseKeyService.TryParseLicenseKey(key, out var body, out var expiry));
        Assert.Equal(key.Substring(4, 19).Replace("-", ""), body);
        Assert.Equal(new DateTime(2031, 5, 6), expiry);

        Assert.True(LicenseKeyService.TryParseLicenseKey(LicenseKeyService.GenerateLicenseKeyForDuration(FixedRequestKey, 2, "Years"), out _, out expiry));
        Assert.Equal(DateTime.UtcNow.Date.AddYears(2), expiry);

        Assert.True(LicenseKeyService.TryParseLicenseKey(LicenseKeyService.GenerateLicenseKeyForDuration(FixedRequestKey, 0, "days"), out _, out expiry));
        Assert.Equal(new DateTime(9999, 12, 31), expiry);
        Assert.Equal("Never (perpetual)", LicenseKeyService.DescribeExpiry(expiry));
    }

    [Fact]
    public void CheckingAKey_RefusesOldFormatAndKeysTheProductDidNotSign()
    {
        var oldKey = LicenseKeyService.GenerateLicenseKey(FixedRequestKey, new DateTime(2031, 5, 6));
        Assert.False(LicenseKeyService.ValidateLicenseKey(oldKey, FixedRequestKey, out _, out var reason));
        Assert.StartsWith("This licence key is in the old format, which is no longer accepted.", reason);
        Assert.False(LicenseKeyService.TryVerifyLicenseKeyForMachine(oldKey, FixedRequestKey, out _, out reason));
        Assert.Equal("This licence key is in the old format, which is no longer accepted.", reason);

        var signedKey = SignedByThrowawayKey();
        Assert.False(LicenseKeyService.ValidateLicenseKey(signedKey, null, out _, out reason));
        Assert.StartsWith("Licence key is not valid for this machine.", reason);
        Assert.EndsWith("This PC request key: " + MachineIdentity.GetActivationRequestKey(), reason);
        Assert.False(LicenseKeyService.TryVerifyLicenseKeyForMachine(signedKey, MachineIdentity.GetActivationRequestKey(), out _, out reason));
        Assert.StartsWith("Licence key is not valid for this machine.", reason);
    }

    [Fact]
    public void TryActivate_RefusesAKeyTheProductDidNotSignAndWritesNothing()
    {
        var path = Path.Combine(folder, "license.lic");
        var manager = new LicenseManager(path);
        Assert.StartsWith("Not activated", manager.StatusText);

        Assert.False(manager.TryActivate(SignedByThrowawayKey(), out var message));
        Assert.StartsWith("Licence key is not valid for this machine.", message);
        Assert.False(manager.IsLicensed);
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void OpeningLicenseFile_SetsAsideTamperedAndSupersededFilesAndIgnoresAForeignJson()
    {
        var path = Path.Combine(folder, "license.lic");
        File.WriteAllText(path, "CFELIC02 that does not decrypt");
        Assert.Equal("Encrypted license file (.lic) is invalid or was tampered with. Paste a valid license key to activate again.", new LicenseManager(path).LoadWarning);
        Assert.Single(Directory.GetFiles(folder, "license.lic.tampered-*.bak"));

        File.WriteAllText(path, "CFELIC01 from before the formula change");
        Assert.StartsWith("This update changed how your licence is stored", new LicenseManager(path).LoadWarning);
        Assert.Single(Directory.GetFiles(folder, "license.lic.superseded-*.bak"));
        Assert.False(File.Exists(path));

        File.WriteAllText(Path.Combine(folder, "license.json"), JsonSerializer.Serialize(new LicenseInfo { IsActivated = true, LicenseKey = SignedByThrowawayKey() }));
        var manager = new LicenseManager(path);
        Assert.Equal("Existing license file did not match this PC and was ignored. Activate with a new key.", manager.LoadWarning);
        Assert.False(manager.IsLicensed);
    }

    [Fact]
    public void LicenseFileCrypto_GivesBackTheSameInfoAndRefusesAChangedByte()
    {
        var info = new LicenseInfo { IsActivated = true, MachineId = MachineIdentity.GetMachineId(), LicenseKey = "CFE2-20300131-ABCDEFGH", Signature = "0A1B" };
        var data = LicenseFileCrypto.Encrypt(info);

        Assert.True(LicenseFileCrypto.TryDecrypt(data, out var decrypted));
        Assert.Equivalent(info, decrypted);
        data[data.Length / 2] ^= 1;
        Assert.False(LicenseFileCrypto.TryDecrypt(data, out _));
    }

    [Fact]
    public void ValidateLicenseKey_RefusesAnInvalidRequestKeyAnEmptyKeyAndSignatureTextOutsideBase32()
    {
        var key = SignedByThrowawayKey();
        Assert.False(LicenseKeyService.ValidateLicenseKey(key, "CFE-REQ-hello", out _, out var reason));
        Assert.Equal("Invalid machine / activation request key.", reason);

        Assert.False(LicenseKeyService.ValidateLicenseKey("", null, out _, out reason));
        Assert.StartsWith("This licence key is in the old format", reason);

        foreach (var digit in "180")
        {
            Assert.False(LicenseKeyService.ValidateLicenseKey(key[..^1] + digit, null, out _, out reason));
            Assert.Equal("Invalid licence key format.", reason);
        }
    }

    [Fact]
    public void GeneratingAKey_RejectsNegativeDurationUnknownUnitAndInvalidRequestKey()
    {
        Assert.Throws<ArgumentException>(() => LicenseKeyService.GenerateLicenseKeyForDuration(FixedRequestKey, -1, "days"));
        Assert.Throws<ArgumentException>(() => LicenseKeyService.GenerateLicenseKeyForDuration(FixedRequestKey, 1, "weeks"));
        Assert.Throws<ArgumentException>(() => LicenseKeyService.GenerateLicenseKey("hello", new DateTime(2031, 5, 6)));
    }

    [Fact]
    public void OpeningLicenseFile_SetsAsideADecryptedFileWhoseSignatureDoesNotMatch()
    {
        var path = Path.Combine(folder, "license.lic");
        File.WriteAllBytes(path, LicenseFileCrypto.Encrypt(new LicenseInfo { IsActivated = true, LicenseKey = SignedByThrowawayKey(), Signature = "0A1B" }));

        Assert.StartsWith("License file was edited or corrupted", new LicenseManager(path).LoadWarning);
        Assert.Single(Directory.GetFiles(folder, "license.lic.tampered-*.bak"));
    }
}
