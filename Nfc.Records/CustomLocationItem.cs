/*
 * Lets the user pick one maps service and a coordinate pair, then fills that service's URL
 * template with the formatted latitude and longitude. The Services table drives both the choice
 * options shown and the URL built, so adding a row adds both.
 */
using Nfc.Core.Records;

using static Nfc.Core.Localization.Translator;

namespace Nfc.Records;

/// <summary>A latitude/longitude pair handed to one maps provider by URL.</summary>
public sealed class CustomLocationItem : CoordinatesItem
{
    public const string TypeId = "customLocation";

    /// <summary>
    /// Each template takes latitude as {0} and longitude as {1}, and some use them twice.
    /// </summary>
    private static readonly (string Key, string Label, string Template)[] Services =
    [
        ("google", "Google Maps", "https://www.google.com/maps?q={0},{1}"),
        ("apple", "Apple Maps", "https://maps.apple.com/?ll={0},{1}&q={0},{1}"),
        ("osm", "OpenStreetMap", "https://www.openstreetmap.org/?mlat={0}&mlon={1}#map=16/{0}/{1}"),
        ("bing", "Bing Maps", "https://www.bing.com/maps?cp={0}~{1}&lvl=16"),
        ("waze", "Waze", "https://waze.com/ul?ll={0},{1}&navigate=yes"),
    ];

    public CustomLocationItem() : base(TypeId, "t_custom_location", [
        FieldRow.Of(FieldModel.Choice("service", "f_map_service", Services.Select(s => new ChoiceOption(s.Key, s.Label)))),
        CoordinateRow(),
    ])
    {
    }

    public override IReadOnlyList<string> Validate()
    {
        var errors = new List<string>();
        ValidateCoordinates(errors);
        return errors;
    }

    protected override string BuildUri() =>
        string.Format(Services.First(s => s.Key == Get("service")).Template, Lat, Lon);
}
