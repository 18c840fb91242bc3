/*
 * Edits, validates, builds and parses an NDEF external-type record whose type is android.com:pkg
 * and whose payload is the package name as UTF-8. Parse copies the payload without checking it,
 * while Validate, PreviewText and Summary all work on the trimmed package value.
 */
using System.Text;
using System.Text.RegularExpressions;
using Nfc.Core.Ndef;
using Nfc.Core.Records;

namespace Nfc.Records;

/// <summary>App: Android Application Record with the package name.</summary>
public sealed class AppItem : RecordItem
{
    public const string TypeId = "app";
    const string AarType = "android.com:pkg";

    /// <summary>
    /// The pattern needs at least two dot-separated segments, each starting with a letter. For
    /// example, "com.example" matches, but "example" and "com.1x" do not.
    /// </summary>
    static readonly Regex PackageRegex = new(@"^[a-zA-Z][a-zA-Z0-9_]*(\.[a-zA-Z][a-zA-Z0-9_]*)+$");

    public AppItem() : base(TypeId, "t_app", new[]
    {
        FieldRow.Of(new FieldModel("package", "f_package", "ph_package"))
    }) { }

    public override IReadOnlyList<string> Validate() =>
        PackageRegex.IsMatch(Get("package").Trim()) ? Array.Empty<string>() : new[] { Rules.T("v_package") };

    public override NdefRecord Build() =>
        new(Tnf.External, Encoding.ASCII.GetBytes(AarType), Encoding.UTF8.GetBytes(Get("package").Trim()), null);

    /// <summary>
    /// PreviewText stays empty while the package is invalid, so Summary shows the empty-item text
    /// instead of a bad name.
    /// </summary>
    public override string PreviewText => Validate().Count == 0 ? Get("package").Trim() : "";

    public override string Summary =>
        PreviewText.Length > 0 ? Rules.Truncate(PreviewText, 48) : Rules.T("item_empty");

    public static AppItem? Parse(NdefRecord r)
    {
        if (r.Tnf != Tnf.External || r.TypeAsString != AarType) return null;
        var item = new AppItem();
        item.SetValues(new Dictionary<string, string> { ["package"] = Encoding.UTF8.GetString(r.Payload) });
        return item;
    }
}
