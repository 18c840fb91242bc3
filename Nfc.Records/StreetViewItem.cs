/*
 * Builds a Street View link for a coordinate pair, either as a Google Maps panorama web URL or an
 * Android google.streetview URI, depending on the format choice.
 */
using Nfc.Core.Records;

using static Nfc.Core.Localization.Translator;

namespace Nfc.Records;

/// <summary>A Street View panorama centred on a coordinate pair.</summary>
public sealed class StreetViewItem : CoordinatesItem
{
    public const string TypeId = "streetView";

    public StreetViewItem() : base(TypeId, "t_streetview", [
        CoordinateRow(),
        FieldRow.Of(FieldModel.Choice("format", "f_format", [
            new ChoiceOption("web", "o_format_maps_link"),
            new ChoiceOption("android", "Android (google.streetview)")])),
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
    /// Any format other than "android" gives the web URL, and coordinates that fail parsing come
    /// through as 0 rather than stopping the build.
    /// </summary>
    protected override string BuildUri() =>
        Get("format") == "android"
            ? $"google.streetview:cbll={Lat},{Lon}"
            : $"https://www.google.com/maps/@?api=1&map_action=pano&viewpoint={Lat},{Lon}";
}
