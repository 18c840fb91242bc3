/*
 * Turns a secret string into a prefixed base64 envelope and back, using Windows DPAPI in
 * current-user scope or, elsewhere, AES-GCM with a 32-byte key file in the given directory.
 * Protect chooses its branch by the running platform, while Unprotect chooses by the envelope
 * prefix, so an envelope made on one platform yields null on the other. The AES key file is
 * created on the first Protect that needs it; Unprotect never creates it.
 */
using System.Text;

namespace Nfc.Core.Security;

/// <summary>
/// Protects secrets at rest per device.
///
/// On Windows this uses DPAPI (per-user). On non-Windows there is no DPAPI, so a device-bound
/// AES-GCM key (stored under the given key directory) gives the same per-device property.
///
/// Envelope format:
///   "dpapi:" + base64(DPAPI ciphertext)            Windows
///   "aes:"   + base64(nonce(12) ‖ tag(16) ‖ ct)    non-Windows
/// </summary>
public sealed class SecretProtector
{
    private readonly string _keyDirectory;
    /// <summary>
    /// Passed to DPAPI as extra entropy and to AES-GCM as associated data, so it must match between
    /// Protect and Unprotect or decryption fails.
    /// </summary>
    private static readonly byte[] Entropy = "NfcTagCreatorStudio.Secret.v1"u8.ToArray();
    private const string DpapiPrefix = "dpapi:";
    private const string AesPrefix = "aes:";

    public SecretProtector(string keyDirectory)
    {
        _keyDirectory = keyDirectory;
    }

    string KeyFile => Path.Combine(_keyDirectory, "secret.key");

    public string Protect(string plainText)
    {
        var bytes = Encoding.UTF8.GetBytes(plainText);
#pragma warning disable CA1416 // guarded by the OperatingSystem.IsWindows() branch
        if (OperatingSystem.IsWindows())
        {
            return DpapiPrefix + Convert.ToBase64String(
                System.Security.Cryptography.ProtectedData.Protect(
                    bytes, Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser));
        }
#pragma warning restore CA1416

        var key = GetOrCreateKey();
        // The maximum sizes are a 12-byte nonce and a 16-byte tag, which match the envelope
        // layout. A fresh random nonce is drawn on each call, since GCM needs nonces that never
        // repeat under one key.
        var nonce = System.Security.Cryptography.RandomNumberGenerator.GetBytes(
            System.Security.Cryptography.AesGcm.NonceByteSizes.MaxSize);
        var tag = new byte[System.Security.Cryptography.AesGcm.TagByteSizes.MaxSize];
        // GCM adds no padding, so the ciphertext is exactly as long as the UTF-8 input.
        var cipher = new byte[bytes.Length];
        using (var gcm = new System.Security.Cryptography.AesGcm(key, tag.Length))
        {
            gcm.Encrypt(nonce, bytes, cipher, tag, Entropy);
        }

        // The layout is nonce, then tag, then ciphertext; a 5-byte secret gives 12 + 16 + 5 = 33
        // bytes before base64.
        var combined = new byte[nonce.Length + tag.Length + cipher.Length];
        var offset = 0;
        nonce.CopyTo(combined, offset);
        offset += nonce.Length;
        tag.CopyTo(combined, offset);
        offset += tag.Length;
        cipher.CopyTo(combined, offset);
        return AesPrefix + Convert.ToBase64String(combined);
    }

    /// <summary>Unprotects; returns null on failure (corrupt/wrong device/missing key) or an unrecognised value.</summary>
    public string? Unprotect(string protectedText)
    {
        // Empty input, and text with neither prefix, returns null instead of throwing.
        if (string.IsNullOrEmpty(protectedText)) return null;
        try
        {
            if (protectedText.StartsWith(DpapiPrefix, StringComparison.Ordinal))
            {
                if (!OperatingSystem.IsWindows()) return null;
#pragma warning disable CA1416 // guarded by the OperatingSystem.IsWindows() check above
                var raw = Convert.FromBase64String(protectedText.Substring(DpapiPrefix.Length));
                var plain = System.Security.Cryptography.ProtectedData.Unprotect(
                    raw, Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser);
#pragma warning restore CA1416
                return Encoding.UTF8.GetString(plain);
            }

            if (protectedText.StartsWith(AesPrefix, StringComparison.Ordinal))
            {
                // No key is generated here, since a new key could not open an existing envelope.
                if (!File.Exists(KeyFile)) return null;
                var key = File.ReadAllBytes(KeyFile);
                var blob = Convert.FromBase64String(protectedText.Substring(AesPrefix.Length));
                var nonceLen = System.Security.Cryptography.AesGcm.NonceByteSizes.MaxSize;
                var tagLen = System.Security.Cryptography.AesGcm.TagByteSizes.MaxSize;
                // A blob under 28 bytes cannot hold a nonce and a tag; exactly 28 bytes decodes to
                // an empty string if the tag checks out.
                if (blob.Length < nonceLen + tagLen) return null;
                var nonce = blob.AsSpan(0, nonceLen);
                var tag = blob.AsSpan(nonceLen, tagLen);
                var cipher = blob.AsSpan(nonceLen + tagLen);
                var plain = new byte[cipher.Length];
                using (var gcm = new System.Security.Cryptography.AesGcm(key, tag.Length))
                {
                    // Decrypt throws CryptographicException when the tag does not verify, for
                    // example with a different key file, and the catch below turns that into null.
                    gcm.Decrypt(nonce, cipher, tag, plain, Entropy);
                }
                return Encoding.UTF8.GetString(plain);
            }
        }
        catch (Exception ex)
            when (ex is System.Security.Cryptography.CryptographicException
                or FormatException or IOException or UnauthorizedAccessException)
        {
            return null;
        }

        return null;
    }

    byte[] GetOrCreateKey()
    {
        // A key file of any length other than 32 bytes is replaced, because FileMode.Create
        // truncates it, and envelopes made with the old key then no longer open.
        if (File.Exists(KeyFile))
        {
            var existing = File.ReadAllBytes(KeyFile);
            if (existing.Length == 32) return existing;
        }

        Directory.CreateDirectory(_keyDirectory);
        var key = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
#pragma warning disable CA1416 // UnixCreateMode is only applied off Windows
        var opts = new FileStreamOptions
        {
            Mode = FileMode.Create,
            Access = FileAccess.Write,
        };
        // Off Windows the new file is created readable and writable by its owner only.
        if (!OperatingSystem.IsWindows())
        {
            opts.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        }
#pragma warning restore CA1416
        using (var fs = new FileStream(KeyFile, opts))
        {
            fs.Write(key);
        }
        return key;
    }
}
