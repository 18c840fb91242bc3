/*
 * Turns a Bluetooth address and optional device name into a MIME record holding them in a small
 * binary block, and reads such records back. Validate, Build and the preview all go through
 * TryMac, so one rule decides what counts as a valid address.
 */
using System.Text;
using System.Text.RegularExpressions;
using Nfc.Core.Ndef;
using Nfc.Core.Records;

namespace Nfc.Records;

public sealed class BluetoothItem : RecordItem
{
    public const string TypeId = "bluetooth";
    public const string MimeType = "application/vnd.bluetooth.ep.oob";

    public BluetoothItem() : base(TypeId, "t_bluetooth", new[]
    {
        FieldRow.Of(new FieldModel("mac", "f_mac", "ph_mac")),
        FieldRow.Of(new FieldModel("name", "f_device_name"))
    })
    {
    }

    /// <summary>
    /// Trims the input, drops every colon and hyphen, then requires exactly 12 hex digits, so
    /// "a1:b2-c3d4e5f6" gives the bytes A1 B2 C3 D4 E5 F6. On failure the out value is an empty
    /// array.
    /// </summary>
    private static bool TryMac(string s, out byte[] mac)
    {
        mac = Array.Empty<byte>();
        var cleaned = Regex.Replace(s.Trim(), "[:\\-]", "");
        if (!Regex.IsMatch(cleaned, "^[0-9a-fA-F]{12}$")) return false;
        mac = Convert.FromHexString(cleaned);
        return true;
    }

    public override IReadOnlyList<string> Validate()
    {
        var issues = new List<string>();
        if (!TryMac(Get("mac"), out _)) issues.Add(Rules.T("v_mac"));
        if (Encoding.UTF8.GetByteCount(Get("name").Trim()) > 200)
            issues.Add(Rules.T("v_too_long", Rules.T("f_device_name")));
        return issues;
    }

    public override NdefRecord Build()
    {
        TryMac(Get("mac"), out var mac);
        // Two placeholder bytes for the total length come first, and the address follows in
        // reversed byte order.
        var eir = new List<byte> { 0, 0 };
        eir.AddRange(mac.Reverse());
        var name = Encoding.UTF8.GetBytes(Get("name").Trim());
        if (name.Length > 0)
        {
            // The entry length covers the type byte plus the name, so a 3-byte name gives 4.
            eir.Add((byte)(name.Length + 1));
            eir.Add(0x09);
            eir.AddRange(name);
        }
        // The little-endian total includes these two bytes. An address alone gives 8, 0, and a
        // 3-byte name makes the total 8 + 2 + 3 = 13.
        eir[0] = (byte)(eir.Count & 0xFF);
        eir[1] = (byte)((eir.Count >> 8) & 0xFF);
        return NdefRecord.Mime(MimeType, eir.ToArray());
    }

    public override string PreviewText
        => Validate().Count == 0
            ? string.Join(" ", new[] { FormatMac(), Get("name").Trim() }.Where(s => s.Length > 0))
            : "";

    private string FormatMac()
    {
        if (!TryMac(Get("mac"), out var mac)) return "";
        var hex = Convert.ToHexString(mac);
        // Inserting from the right keeps the earlier positions valid: A1B2C3D4E5F6 becomes
        // A1:B2:C3:D4:E5:F6.
        return hex.Insert(10, ":").Insert(8, ":").Insert(6, ":").Insert(4, ":").Insert(2, ":");
    }

    public override string Summary
        => PreviewText.Length > 0 ? Rules.Truncate(PreviewText, 48) : Rules.T("item_empty");

    public static BluetoothItem? Parse(NdefRecord r)
    {
        if (r.Tnf != Tnf.MimeMedia
            || !string.Equals(r.TypeAsString, MimeType, StringComparison.OrdinalIgnoreCase))
            return null;
        var eir = r.Payload;
        if (eir.Length < 8) return null;

        var mac = eir.Skip(2).Take(6).Reverse().ToArray();
        var name = "";
        var i = 8;
        // Entries after the address are walked until one has zero length or would run past the
        // end. The last 0x08 or 0x09 entry becomes the name.
        while (i + 1 < eir.Length)
        {
            var len = eir[i];
            if (len == 0 || i + 1 + len > eir.Length) break;
            var type = eir[i + 1];
            if (type is 0x08 or 0x09)
                name = Encoding.UTF8.GetString(eir, i + 2, len - 1);
            i += len + 1;
        }
        var item = new BluetoothItem();
        item.SetValues(new Dictionary<string, string>
        {
            ["mac"] = Convert.ToHexString(mac),
            ["name"] = name
        });
        return item;
    }
}
