using System.Text;

namespace Nfc.Licensing;

/// <summary>
/// Text form of a v2 license key: payload (<see cref="LicensePayload"/>) followed by the 64-byte
/// P1363 ECDSA P-256 signature, written in Base32 (RFC 4648, no padding) in dash-separated groups
/// of five. Parsing ignores case, whitespace and dashes. Legacy (v1) keys were the bare base64 blob.
/// </summary>
public static class LicenseKeyCodec
{
    public const int SignatureSize = 64;
    private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    public static string Format(byte[] data)
    {
        var sb = new StringBuilder();
        int buffer = 0, bits = 0;
        foreach (var b in data)
        {
            buffer = (buffer << 8) | b;
            for (bits += 8; bits >= 5;)
                Append(Alphabet[(buffer >> (bits -= 5)) & 31]);
        }
        if (bits > 0)
            Append(Alphabet[(buffer << (5 - bits)) & 31]);
        return sb.ToString();

        void Append(char c) => (sb.Length % 6 == 5 ? sb.Append('-') : sb).Append(c);
    }

    /// <summary>Decodes a key; false if it holds other characters or is shorter than payload + signature.</summary>
    public static bool TryParse(string? text, out byte[] data)
    {
        data = [];
        var bytes = new List<byte>();
        int buffer = 0, bits = 0;
        foreach (var c in text ?? "")
        {
            if (c == '-' || char.IsWhiteSpace(c))
                continue;
            var v = Alphabet.IndexOf(char.ToUpperInvariant(c));
            if (v < 0)
                return false;
            buffer = (buffer << 5) | v;
            if ((bits += 5) >= 8)
                bytes.Add((byte)(buffer >> (bits -= 8)));
        }
        if (bytes.Count < LicensePayload.Size + SignatureSize)
            return false;
        data = [.. bytes];
        return true;
    }

    /// <summary>A v1 key: one base64 blob at least a payload long.</summary>
    public static bool IsLegacyKey(string key) =>
        Convert.TryFromBase64String(key.Trim(), new byte[key.Length], out var n) && n >= LicensePayload.Size;
}
