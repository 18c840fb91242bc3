/*
 * Represents any NDEF record as four editable fields: a TNF choice, the type as text, and the ID
 * and payload as hex. TryHex and ToHex convert between bytes and text, and TryHex accepts ToHex's
 * own output because spaces and newlines count as separators. Validate enforces parseability and
 * the size limits. Build parses the fields again and ignores failures, so callers are expected to
 * validate first, as PreviewText does. FromRecord and Parse perform the reverse mapping from an
 * existing record.
 */
using System.Text;
using System.Text.RegularExpressions;

using Nfc.Core.Ndef;
using Nfc.Core.Records;

using static Nfc.Records.Rules;

namespace Nfc.Records;

/// <summary>Any NDEF record, as raw fields.</summary>
public sealed class RawItem : RecordItem
{
    public const string TypeId = "raw";
    /// <summary>
    /// This is the upper limit on payload size in bytes that Validate accepts.
    /// </summary>
    private const int MaxPayload = 65536;
    /// <summary>
    /// "0x" is removed wherever it occurs, not only as a prefix. For example, "0x1F:0x2a" reduces
    /// to "1F2a".
    /// </summary>
    private static readonly Regex HexSeparators = new("[\\s:\\-]|0x", RegexOptions.IgnoreCase);

    public RawItem() : base(TypeId, "t_raw", [
        FieldRow.Of(
            FieldModel.Choice("tnf", "f_tnf",
            [
                new ChoiceOption("1", "0x01 Well-known (NFC RTD)"),
                new ChoiceOption("2", "0x02 MIME (RFC 2046)"),
                new ChoiceOption("3", "0x03 Absolute URI"),
                new ChoiceOption("4", "0x04 External (NFC RTD)"),
                new ChoiceOption("5", "0x05 Unknown"),
                new ChoiceOption("0", "0x00 Empty"),
                new ChoiceOption("6", "0x06 Unchanged"),
                new ChoiceOption("7", "0x07 Reserved"),
            ]),
            new FieldModel("type", "f_raw_type", "ph_raw_type")),
        FieldRow.Of(new FieldModel("id", "f_raw_id", "ph_hex")),
        FieldRow.Of(new FieldModel("payload", "f_raw_payload", "ph_hex", multiLine: true)),
    ])
    {
    }

    /// <summary>
    /// Text that isn't a number, or a value above 7, falls back to Unknown.
    /// </summary>
    private Tnf TnfValue => byte.TryParse(Get("tnf"), out var value) && value <= 7 ? (Tnf)value : Tnf.Unknown;

    /// <summary>Separators readers show users (colons, dashes, spaces, "0x") stripped before parsing.</summary>
    public static bool TryHex(string s, out byte[] bytes)
    {
        // The out value is empty on failure, so callers that ignore the result get an empty array.
        bytes = [];
        var digits = HexSeparators.Replace(s, "");
        // An odd digit count is rejected. Empty input is valid and yields zero bytes.
        if (digits.Length % 2 != 0 || !Regex.IsMatch(digits, "^[0-9a-fA-F]*$"))
            return false;
        bytes = Convert.FromHexString(digits);
        return true;
    }

    /// <summary>Uppercase, in groups of sixteen.</summary>
    public static string ToHex(byte[] bytes)
    {
        var sb = new StringBuilder();
        for (var i = 0; i < bytes.Length; i++)
        {
            if (i > 0)
                sb.Append(i % 16 == 0 ? '\n' : ' ');
            sb.Append(bytes[i].ToString("X2"));
        }
        return sb.ToString();
    }

    /// <summary>Latin-1 is identity for codepoints 0-255, which is all a type or ID byte can hold.</summary>
    private static bool TryType(string s, out byte[] bytes)
    {
        bytes = [];
        // Characters above 255 are rejected because Latin-1 could not encode them one to one.
        if (s.Any(c => c > 255))
            return false;
        bytes = Encoding.Latin1.GetBytes(s);
        return true;
    }

    public override IReadOnlyList<string> Validate()
    {
        var errors = new List<string>();
        var typeOk = TryType(Get("type"), out var type);
        var idOk = TryHex(Get("id"), out var id);
        var payloadOk = TryHex(Get("payload"), out var payload);

        // The NDEF type and ID lengths are each stored in a single byte, hence the 255 limit.
        if (!typeOk || type.Length > 255)
            errors.Add(T("v_raw_type"));
        if (!idOk)
            errors.Add(T("v_hex", T("f_raw_id")));
        else if (id.Length > 255)
            errors.Add(T("v_too_long", T("f_raw_id")));
        if (!payloadOk)
            errors.Add(T("v_hex", T("f_raw_payload")));
        else if (payload.Length > MaxPayload)
            errors.Add(T("v_too_long", T("f_raw_payload")));

        // This is checked only when everything else passed, because failed fields leave empty
        // arrays. An Empty TNF must carry no type, ID or payload.
        if (errors.Count == 0 && TnfValue == Tnf.Empty && (type.Length > 0 || id.Length > 0 || payload.Length > 0))
            errors.Add(T("v_raw_empty"));
        return errors;
    }

    public override NdefRecord Build()
    {
        // Parse results are ignored. Invalid input becomes empty arrays rather than an exception.
        TryType(Get("type"), out var type);
        TryHex(Get("id"), out var id);
        TryHex(Get("payload"), out var payload);
        return new NdefRecord(TnfValue, type, payload, id);
    }

    public override string PreviewText
    {
        get
        {
            if (Validate().Count > 0)
                return "";
            var record = Build();
            // The first line shows the TNF as two hex digits, followed by the type decoded back
            // from Latin-1.
            var lines = new List<string> { $"TNF 0x{(byte)record.Tnf:X2}  {Encoding.Latin1.GetString(record.Type)}" };
            if (record.Id.Length > 0)
                lines.Add("ID: " + Convert.ToHexString(record.Id));
            lines.Add($"{record.Payload.Length} B");
            if (record.Payload.Length > 0)
                lines.Add(ToHex(record.Payload));
            return string.Join("\n", lines);
        }
    }

    public override string Summary
    {
        get
        {
            var type = Get("type");
            // A payload that isn't valid hex shows its size as "?" rather than failing. The TNF is
            // shown as the raw field text.
            var size = TryHex(Get("payload"), out var payload) ? $"{payload.Length} B" : "?";
            return "TNF " + Get("tnf")
                   + (type.Length > 0 ? " · " + Rules.Truncate(type, 40) : "")
                   + " · " + size;
        }
    }

    public static RawItem FromRecord(NdefRecord record)
    {
        var item = new RawItem();
        // The ID and payload go through ToHex, which TryHex parses back, so an unedited item
        // builds the same bytes.
        item.SetValues(new Dictionary<string, string>
        {
            ["tnf"] = ((byte)record.Tnf).ToString(),
            ["type"] = Encoding.Latin1.GetString(record.Type),
            ["id"] = ToHex(record.Id),
            ["payload"] = ToHex(record.Payload),
        });
        return item;
    }

    /// <summary>Raw is the catch-all parser — it never returns null on its own.</summary>
    public static RawItem? Parse(NdefRecord record) => FromRecord(record);
}
