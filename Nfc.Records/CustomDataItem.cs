/*
 * Holds a user-chosen MIME type and text content. The content is written as UTF-8 into a MIME
 * record, and any MIME record whose payload decodes as valid UTF-8 is read back into the same two
 * fields, whatever its type.
 */
using System.Text;
using System.Text.RegularExpressions;
using Nfc.Core.Ndef;
using Nfc.Core.Records;

namespace Nfc.Records;

public sealed class CustomDataItem : RecordItem
{
    public const string TypeId = "customData";

    /// <summary>
    /// Requires type/subtype, with each part starting with a letter or digit. Parameters and spaces
    /// are rejected, so "text/plain; charset=utf-8" fails.
    /// </summary>
    private static readonly Regex MimeRegex =
        new("^[a-zA-Z0-9][a-zA-Z0-9!#$&^_.+-]*/[a-zA-Z0-9][a-zA-Z0-9!#$&^_.+-]*$");

    public CustomDataItem() : base(TypeId, "t_custom_data", new[]
    {
        FieldRow.Of(new FieldModel("mime", "f_mime", "ph_mime", false, "text/plain")),
        FieldRow.Of(new FieldModel("content", "f_content", "", true))
    })
    {
    }

    public override IReadOnlyList<string> Validate()
    {
        var issues = new List<string>();
        if (!MimeRegex.IsMatch(Get("mime").Trim())) issues.Add(Rules.T("v_mime"));
        Rules.Required(issues, Get("content"), "f_content");
        return issues;
    }

    public override NdefRecord Build()
        => NdefRecord.Mime(Get("mime").Trim(), Encoding.UTF8.GetBytes(Get("content")));

    public override string PreviewText => Validate().Count == 0 ? Get("content") : "";

    public override string Summary => Get("mime").Trim();

    /// <summary>Reads any MIME record with UTF-8 content back into a CustomDataItem.</summary>
    public static CustomDataItem? Parse(NdefRecord r)
    {
        if (r.Tnf != Tnf.MimeMedia) return null;
        string content;
        try
        {
            // The decoder throws on invalid byte sequences, and that exception derives from
            // ArgumentException, so a binary payload returns null instead of garbled text.
            content = new UTF8Encoding(false, true).GetString(r.Payload);
        }
        catch (ArgumentException)
        {
            return null;
        }
        var item = new CustomDataItem();
        item.SetValues(new Dictionary<string, string>
        {
            ["mime"] = r.TypeAsString,
            ["content"] = content
        });
        return item;
    }
}
