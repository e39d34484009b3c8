/*
 * Turns a LicenseInfo into an AES-GCM sealed byte array and back, so license.lic can't be read or
 * altered without a key tied to this machine. Encrypt serialises the info to compact JSON,
 * encrypts it under a key hashed from the file signing secret and the machine id, and writes magic
 * header, 12-byte nonce, ciphertext and 16-byte tag in that order. TryDecrypt takes that layout
 * apart and reports every failure as false rather than throwing. LooksEncrypted and
 * IsSupersededFormat only inspect the 8-byte header, so callers can tell the current format from
 * the older one.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ControlFileExplorer.Licensing;

/// <summary>
/// Encrypts license.lic so it cannot be opened or edited in Notepad.
/// </summary>
internal static class LicenseFileCrypto
{
    /// <summary>
    /// Eight-byte header of the current format; TryDecrypt accepts only this header, while the
    /// superseded one is only recognised by LooksEncrypted and IsSupersededFormat.
    /// </summary>
    private static readonly byte[] Magic = Encoding.ASCII.GetBytes("CFELIC02");
    private static readonly byte[] SupersededMagic = Encoding.ASCII.GetBytes("CFELIC01");
    private static readonly JsonSerializerOptions CompactJson = new() { WriteIndented = false };

    public static byte[] Encrypt(LicenseInfo info)
    {
        var plain = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(info, CompactJson));
        var key = DeriveKey();
        // A fresh random 12-byte nonce for every write; it is stored in the file because
        // decryption needs the same value.
        var nonce = RandomNumberGenerator.GetBytes(12);
        var ciphertext = new byte[plain.Length];
        var tag = new byte[16];

        using (var aesGcm = new AesGcm(key, 16))
            aesGcm.Encrypt(nonce, plain, ciphertext, tag);

        // The file is 8 magic bytes, 12 nonce bytes, ciphertext as long as the JSON, then the
        // 16-byte tag; for example 200 bytes of JSON give a 236-byte file.
        var file = new byte[Magic.Length + nonce.Length + ciphertext.Length + tag.Length];
        Buffer.BlockCopy(Magic, 0, file, 0, Magic.Length);
        Buffer.BlockCopy(nonce, 0, file, Magic.Length, nonce.Length);
        Buffer.BlockCopy(ciphertext, 0, file, Magic.Length + nonce.Length, ciphertext.Length);
        Buffer.BlockCopy(tag, 0, file, Magic.Length + nonce.Length + ciphertext.Length, tag.Length);

        // Clears the plaintext and key copies once the output bytes are built.
        CryptographicOperations.ZeroMemory(plain);
        CryptographicOperations.ZeroMemory(key);
        return file;
    }

    /// <summary>Decrypts licence information for this machine, or rejects it.</summary>
    public static bool TryDecrypt(byte[] data, out LicenseInfo? info)
    {
        info = null;
        try
        {
            // The minimum is header plus nonce plus tag, 36 bytes; shorter input can't hold every
            // field.
            if (data.Length < Magic.Length + 12 + 16)
                return false;

            if (!data.AsSpan(0, Magic.Length).SequenceEqual(Magic))
                return false;

            var nonce = data.AsSpan(Magic.Length, 12).ToArray();
            var tag = data.AsSpan(data.Length - 16, 16).ToArray();
            // Whatever lies between the nonce and the trailing tag is ciphertext; a 36-byte file
            // gives zero here and is rejected, so empty content is never decrypted.
            var cipherLen = data.Length - Magic.Length - 12 - 16;
            if (cipherLen <= 0)
                return false;

            var ciphertext = data.AsSpan(Magic.Length + 12, cipherLen).ToArray();
            var plain = new byte[cipherLen];
            var key = DeriveKey();

            try
            {
                using var aesGcm = new AesGcm(key, 16);
                // Throws when the tag doesn't match, for example after a byte was edited or on a
                // machine whose id gives a different key; the outer catch turns that into false.
                aesGcm.Decrypt(nonce, ciphertext, tag, plain);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(key);
            }

            var json = Encoding.UTF8.GetString(plain);
            info = JsonSerializer.Deserialize<LicenseInfo>(json);
            CryptographicOperations.ZeroMemory(plain);
            // JSON that deserialises to null is reported as failure.
            return info != null;
        }
        catch
        {
            info = null;
            return false;
        }
    }

    /// <summary>True when the file looks like any encrypted license.lic format.</summary>
    public static bool LooksEncrypted(byte[] data)
    {
        return StartsWith(data, Magic) || StartsWith(data, SupersededMagic);
    }

    /// <summary>True only when the file is an obsolete licence format created before a formula change.</summary>
    public static bool IsSupersededFormat(byte[] data) => StartsWith(data, SupersededMagic);

    private static bool StartsWith(byte[] data, byte[] prefix)
    {
        return data.Length >= prefix.Length && data.AsSpan(0, prefix.Length).SequenceEqual(prefix);
    }

    /// <summary>
    /// The key is SHA-256 over the hex file signing secret, the machine id and a fixed label, which
    /// gives the 32 bytes AES-256 needs; a different machine id yields a different key, so
    /// decryption fails there.
    /// </summary>
    private static byte[] DeriveKey()
    {
        // File encryption uses its own secret (not the activation signing key) but still tied to this PC.
        var material = $"{Convert.ToHexString(LicenseKeyService.FileSigningKey)}|{MachineIdentity.GetMachineId()}|CFE-LIC-FILE-AES";
        return SHA256.HashData(Encoding.UTF8.GetBytes(material));
    }
}
