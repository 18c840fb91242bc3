/*
 * Builds a JSON spool label from filament type, colour, brand and a temperature range, and writes
 * it as an application/json MIME record. CleanColor normalises the colour the same way for
 * Validate, the JSON and the summary. Parse accepts only JSON objects whose protocol property is
 * openspool. It copies their values back into the fields without validating them.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Nfc.Core.Ndef;
using Nfc.Core.Records;

namespace Nfc.Records;

/// <summary>OpenSpool — filament spool label.</summary>
public sealed class Print3dItem : RecordItem
{
    public const string TypeId = "print3d";

    public Print3dItem() : base(TypeId, "t_print3d", new[]
    {
        FieldRow.Of(FieldModel.Choice("type", "f_filament_type",
            new[] { "PLA", "PETG", "ABS", "ASA", "TPU", "PA", "PC", "PVA", "HIPS" }
                .Select(t => new ChoiceOption(t, t)))),
        FieldRow.Of(new FieldModel("color", "f_color_hex", "ph_color_hex", false, "FFFFFF"),
            new FieldModel("brand", "f_brand")),
        FieldRow.Of(new FieldModel("minTemp", "f_min_temp", "", false, "190"),
            new FieldModel("maxTemp", "f_max_temp", "", false, "230"))
    })
    {
    }

    /// <summary>
    /// Removes surrounding whitespace and any leading '#' characters, then uppercases, so "#ff8800"
    /// becomes "FF8800".
    /// </summary>
    private static string CleanColor(string s) => s.Trim().TrimStart('#').ToUpperInvariant();

    public override IReadOnlyList<string> Validate()
    {
        var issues = new List<string>();
        if (!Regex.IsMatch(CleanColor(Get("color")), "^[0-9A-F]{6}$")) issues.Add(Rules.T("v_color"));
        var okMin = int.TryParse(Get("minTemp").Trim(), out var min) && min is >= 0 and <= 500;
        var okMax = int.TryParse(Get("maxTemp").Trim(), out var max) && max is >= 0 and <= 500;
        // Both temperatures must be integers from 0 to 500, with min no greater than max. Any
        // failure, such as 240 and 200, adds a single issue.
        if (!okMin || !okMax || min > max) issues.Add(Rules.T("v_temperature"));
        return issues;
    }

    /// <summary>
    /// Every value is written as a JSON string, temperatures included, and protocol and version are
    /// fixed.
    /// </summary>
    private string Json()
        => JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["protocol"] = "openspool",
            ["version"] = "1.0",
            ["type"] = Get("type"),
            ["color_hex"] = CleanColor(Get("color")),
            ["brand"] = Get("brand").Trim(),
            ["min_temp"] = Get("minTemp").Trim(),
            ["max_temp"] = Get("maxTemp").Trim()
        });

    public override NdefRecord Build() => NdefRecord.Mime("application/json", System.Text.Encoding.UTF8.GetBytes(Json()));

    public override string PreviewText => Validate().Count == 0 ? Json() : "";

    public override string Summary
    {
        get
        {
            var brand = Get("brand").Trim();
            return Get("type") + " #" + CleanColor(Get("color")) + (brand.Length > 0 ? " - " + brand : "");
        }
    }

    public static Print3dItem? Parse(NdefRecord r)
    {
        if (r.Tnf != Tnf.MimeMedia
            || !string.Equals(r.TypeAsString, "application/json", StringComparison.OrdinalIgnoreCase))
            return null;
        try
        {
            using var doc = JsonDocument.Parse(r.Payload);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            // Returns a string property's value, or the raw JSON text of any other kind (a number
            // 200 becomes "200"), or an empty string when the property is absent.
            string S(string name) => root.TryGetProperty(name, out var e)
                ? (e.ValueKind == JsonValueKind.String ? e.GetString() : e.ToString()) ?? ""
                : "";
            if (S("protocol") != "openspool") return null;
            var item = new Print3dItem();
            item.SetValues(new Dictionary<string, string>
            {
                ["type"] = S("type"),
                ["color"] = S("color_hex"),
                ["brand"] = S("brand"),
                ["minTemp"] = S("min_temp"),
                ["maxTemp"] = S("max_temp")
            });
            return item;
        }
        catch (JsonException)
        {
            // Malformed JSON yields null rather than an exception.
            return null;
        }
    }
}
