/*
 * Builds directions to a free-text destination, either as a Google Maps directions web link or as
 * an Android google.navigation URI, chosen by the format field.
 */
using Nfc.Core.Records;

using static Nfc.Core.Localization.Translator;

namespace Nfc.Records;

/// <summary>Driving directions to a destination — a Google Maps link, or google.navigation on Android.</summary>
public sealed class NavigationItem : UriRecordItem
{
    public const string TypeId = "navigation";

    public NavigationItem() : base(TypeId, "t_navigation", [
        FieldRow.Of(new FieldModel("destination", "f_destination")),
        FieldRow.Of(FieldModel.Choice("format", "f_format", [
            new ChoiceOption("web", "o_format_maps_link"),
            new ChoiceOption("android", "Android (google.navigation)")]))
    ])
    {
    }

    public override IReadOnlyList<string> Validate()
    {
        var errors = new List<string>();
        // Only the destination is checked; the format choice is not validated.
        Rules.Required(errors, Get("destination"), "f_destination");
        return errors;
    }

    /// <summary>
    /// Any format value other than "android" gives the web link, and both branches escape the same
    /// destination text.
    /// </summary>
    protected override string BuildUri() =>
        Get("format") == "android"
            ? "google.navigation:q=" + Rules.Esc(Get("destination"))
            : "https://www.google.com/maps/dir/?api=1&destination=" + Rules.Esc(Get("destination"));
}
