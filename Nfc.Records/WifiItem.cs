/*
 * Encodes network name, security mode and password as nested type-length-value entries inside a
 * Wi-Fi configuration MIME record, and parses them back. Build writes a credential block through
 * Tlv and U16, then wraps it in an outer block. Parse reverses this with ReadTlv, applied first to
 * the payload and then to the credential. The security choice travels as an authentication code
 * from Modes, and Parse maps that code back to a choice.
 */
using System.Text;
using System.Text.RegularExpressions;
using Nfc.Core.Ndef;
using Nfc.Core.Records;

namespace Nfc.Records;

public sealed class WifiItem : RecordItem
{
    public const string TypeId = "wifi";
    public const string MimeType = "application/vnd.wfa.wsc";

    /// <summary>
    /// Each security choice maps to an authentication code and an encryption code. Build falls back
    /// to the wpa2 pair for an unrecognised choice.
    /// </summary>
    private static readonly Dictionary<string, (ushort auth, ushort encryption)> Modes = new()
    {
        ["open"]     = (0x0001, 0x0001),
        ["wpa2"]     = (0x0020, 0x0008),
        ["wpa_wpa2"] = (0x0022, 0x000C),
        ["wpa"]      = (0x0002, 0x0004)
    };

    public WifiItem() : base(TypeId, "t_wifi", new[]
    {
        FieldRow.Of(new FieldModel("ssid", "f_ssid")),
        FieldRow.Of(FieldModel.Choice("security", "f_security", new ChoiceOption[]
        {
            new("wpa2", "o_wifi_wpa2"),
            new("wpa_wpa2", "o_wifi_wpa_wpa2"),
            new("wpa", "o_wifi_wpa"),
            new("open", "o_wifi_open")
        })),
        FieldRow.Of(new FieldModel("password", "f_wifi_password"))
    })
    {
    }

    private bool IsOpen => Get("security") == "open";

    public override IReadOnlyList<string> Validate()
    {
        var issues = new List<string>();
        var size = Encoding.UTF8.GetByteCount(Get("ssid"));
        if (size is < 1 or > 32) issues.Add(Rules.T("v_ssid"));
        if (!IsOpen)
        {
            var pass = Get("password");
            // A passphrase of 8 to 63 characters or exactly 64 hex digits is accepted. The
            // password is not checked at all when the network is open.
            var hex = pass.Length == 64 && Regex.IsMatch(pass, "^[0-9a-fA-F]{64}$");
            if (!((pass.Length is >= 8 and <= 63) || hex))
                issues.Add(Rules.T("v_wifi_password"));
        }
        return issues;
    }

    /// <summary>
    /// Writes a big-endian 2-byte type and 2-byte length before the value, so Tlv(0x1026, 0x01)
    /// gives 10 26 00 01 01.
    /// </summary>
    private static byte[] Tlv(ushort type, params byte[] value)
    {
        var buf = new byte[4 + value.Length];
        buf[0] = (byte)(type >> 8);
        buf[1] = (byte)type;
        buf[2] = (byte)(value.Length >> 8);
        buf[3] = (byte)value.Length;
        value.CopyTo(buf, 4);
        return buf;
    }

    private static byte[] U16(ushort v) => new[] { (byte)(v >> 8), (byte)v };

    public override NdefRecord Build()
    {
        var (auth, encryption) = Modes.GetValueOrDefault(Get("security"), Modes["wpa2"]);
        var credential = new List<byte>();
        credential.AddRange(Tlv(0x1026, 0x01));
        credential.AddRange(Tlv(0x1045, Encoding.UTF8.GetBytes(Get("ssid"))));
        credential.AddRange(Tlv(0x1003, U16(auth)));
        credential.AddRange(Tlv(0x100F, U16(encryption)));
        // An open network still gets a password entry, with zero length.
        credential.AddRange(Tlv(0x1027, IsOpen ? Array.Empty<byte>() : Encoding.UTF8.GetBytes(Get("password"))));
        credential.AddRange(Tlv(0x1020, 255, 255, 255, 255, 255, 255));

        var payload = new List<byte>();
        payload.AddRange(Tlv(0x104A, 0x10));
        // The whole credential becomes the value of one outer entry, which Parse looks up by the
        // same type code.
        payload.AddRange(Tlv(0x100E, credential.ToArray()));
        return NdefRecord.Mime(MimeType, payload.ToArray());
    }

    public override string PreviewText => Validate().Count == 0 ? Get("ssid") : "";

    public override string Summary
        => Get("ssid").Length > 0 ? Rules.Truncate(Get("ssid"), 48) : Rules.T("item_empty");

    private static Dictionary<int, byte[]> ReadTlv(byte[] data)
    {
        var result = new Dictionary<int, byte[]>();
        var pos = 0;
        // Stops when fewer than 4 header bytes remain or when a declared length would overrun the
        // data. A repeated type keeps the last value.
        while (pos + 4 <= data.Length)
        {
            var type = (data[pos] << 8) | data[pos + 1];
            var length = (data[pos + 2] << 8) | data[pos + 3];
            if (pos + 4 + length > data.Length) break;
            result[type] = data.AsSpan(pos + 4, length).ToArray();
            pos += 4 + length;
        }
        return result;
    }

    /// <summary>
    /// Reads an NDEF record back into a WifiItem.
    /// </summary>
    public static WifiItem? Parse(NdefRecord r)
    {
        if (r.Tnf != Tnf.MimeMedia
            || !string.Equals(r.TypeAsString, MimeType, StringComparison.OrdinalIgnoreCase))
            return null;

        if (!ReadTlv(r.Payload).TryGetValue(0x100E, out var credential)) return null;
        var fields = ReadTlv(credential);
        if (!fields.TryGetValue(0x1045, out var ssidBytes)) return null;

        // A missing or wrongly sized authentication entry, and any code not listed here, is read
        // as wpa2. The encryption entry is not read back.
        var authCode = fields.TryGetValue(0x1003, out var a) && a.Length == 2
            ? (a[0] << 8) | a[1] : 0x0020;
        var security = authCode switch
        {
            0x0001 => "open",
            0x0002 => "wpa",
            0x0022 => "wpa_wpa2",
            _ => "wpa2"
        };
        var item = new WifiItem();
        item.SetValues(new Dictionary<string, string>
        {
            ["ssid"] = Encoding.UTF8.GetString(ssidBytes),
            ["security"] = security,
            ["password"] = fields.TryGetValue(0x1027, out var pass) ? Encoding.UTF8.GetString(pass) : ""
        });
        return item;
    }
}
