/*
 * Converts between a geo: URI and editable latitude, longitude and label fields. Validate relies
 * only on the inherited coordinate checks. BuildUri writes a plain geo:lat,lon URI, or adds a q=
 * query that repeats the coordinates and carries the escaped label in parentheses when the label
 * isn't blank. Parse reverses that format and returns null for anything it can't match.
 */
using System.Text.RegularExpressions;

using Nfc.Core.Ndef;
using Nfc.Core.Records;

using static Nfc.Core.Localization.Translator;

namespace Nfc.Records;

/// <summary>An RFC 5870 geo: URI, optionally with a label the reader may show as a place name.</summary>
public sealed class LocationItem : CoordinatesItem
{
    public const string TypeId = "location";

    public LocationItem() : base(TypeId, "t_location", [
        CoordinateRow(),
        FieldRow.Of(new FieldModel("label", "f_label")),
    ])
    {
    }

    public override IReadOnlyList<string> Validate()
    {
        var errors = new List<string>();
        ValidateCoordinates(errors);
        return errors;
    }

    /// <summary>
    /// A whitespace-only label counts as absent, so no q= query is written; the label text itself
    /// is escaped untrimmed.
    /// </summary>
    protected override string BuildUri() =>
        Get("label").Trim().Length > 0
            ? $"geo:{Lat},{Lon}?q={Lat},{Lon}({Rules.Esc(Get("label"))})"
            : $"geo:{Lat},{Lon}";

    public static LocationItem? Parse(NdefRecord record)
    {
        if (!record.TryGetUri(out var uri))
            return null;
        // Coordinates must be plain decimals with an optional minus sign. A leading plus, an
        // exponent or any parameter other than ?q= makes the match fail. IgnoreCase lets a GEO:
        // scheme match.
        var match = Regex.Match(uri,
            @"^geo:(-?\d+(?:\.\d+)?),(-?\d+(?:\.\d+)?)(?:\?q=(.*))?$", RegexOptions.IgnoreCase);
        if (!match.Success)
            return null;
        var latitude = match.Groups[1].Value;
        var longitude = match.Groups[2].Value;
        var query = match.Groups[3].Value;
        // A URI with a query but a latitude and longitude of exactly 0 or 0.0 yields null rather
        // than an item.
        if (query.Length > 0 && (latitude is "0" or "0.0") && (longitude is "0" or "0.0"))
            return null;
        // The greedy group runs from the first '(' to the final ')'. For example, q=1,2(Cafe%20A)
        // gives the label "Cafe A" after unescaping.
        var label = Regex.Match(query, @"\((.*)\)$");
        var item = new LocationItem();
        item.SetValues(new Dictionary<string, string>
        {
            ["latitude"] = latitude,
            ["longitude"] = longitude,
            ["label"] = label.Success ? Uri.UnescapeDataString(label.Groups[1].Value) : "",
        });
        return item;
    }
}
