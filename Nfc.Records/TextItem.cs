/*
 * Edits an NDEF Text record as a text field and a language tag. The language defaults to the
 * translator's current language. The text field's key is the same string as the type ID. Validate
 * requires non-blank text and a tag of the form the regex allows. Build trims only the language.
 * TextRecordType registers the type ID, label key and Parse.
 */
using System.Text.RegularExpressions;

using Nfc.Core.Localization;
using Nfc.Core.Ndef;
using Nfc.Core.Records;

namespace Nfc.Records;

/// <summary>An NDEF Text record: a language tag and free UTF-8 text.</summary>
public sealed partial class TextItem : RecordItem
{
    public const string TypeIdValue = "text";

    public TextItem() : base(TypeIdValue, "type_text",
    [
        FieldRow.Of(new FieldModel(TypeIdValue, "f_text", multiLine: true)),
        FieldRow.Of(new FieldModel("language", "f_text_language", defaultValue: Translator.Instance.Language)),
    ])
    {
    }

    /// <summary>
    /// The field key reuses TypeIdValue, so the text is stored under "text".
    /// </summary>
    public string Text { get => Get(TypeIdValue); set => Set(TypeIdValue, value); }
    public string Language { get => Get("language"); set => Set("language", value); }

    public override string Summary
    {
        get
        {
            // Line breaks become spaces. For example, a 50-character result shows its first 40
            // characters followed by "…".
            var oneLine = Text.Trim().ReplaceLineEndings(" ");
            return oneLine.Length == 0 ? Translator.T("item_empty_text") :
                oneLine.Length <= 40 ? oneLine : oneLine[..40] + "…";
        }
    }

    public override IReadOnlyList<string> Validate()
    {
        var errors = new List<string>();
        if (string.IsNullOrWhiteSpace(Text))
            errors.Add(Translator.T("v_text_empty"));
        // The tag is trimmed before matching. "en" and "en-US" pass, while "e" and "en_US" fail.
        if (!LanguageRegex().IsMatch(Language.Trim()))
            errors.Add(Translator.T("v_text_language"));
        return errors;
    }

    public override NdefRecord Build() => NdefRecord.Text(Text, Language.Trim());
    public override string PreviewText => Text;

    public static TextItem? Parse(NdefRecord record)
    {
        if (!record.TryGetText(out var text, out var language))
            return null;
        // The parsed text and language are stored as read, without validation.
        return new TextItem { Text = text, Language = language };
    }

    [GeneratedRegex("^[A-Za-z]{2,3}(-[A-Za-z0-9]{2,8})*$")]
    private static partial Regex LanguageRegex();
}

public sealed class TextRecordType : RecordType<TextItem>
{
    public TextRecordType() : base(TextItem.TypeIdValue, "type_text", TextItem.Parse) { }
}
