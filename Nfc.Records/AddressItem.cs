/*
 * Joins the street, postal code, city and country fields into one comma-separated line and puts
 * it, escaped, as the query of a geo: URI with zero coordinates. Validation passes only when that
 * line is non-empty.
 */
using Nfc.Core.Records;

using static Nfc.Records.Rules;

namespace Nfc.Records;

/// <summary>A postal address, encoded as a geo: URI the platform resolves to a place.</summary>
public sealed class AddressItem : UriRecordItem
{
    public const string TypeId = "address";

    public AddressItem() : base(TypeId, "t_address", [
        FieldRow.Of(new FieldModel("street", "f_street")),
        FieldRow.Of(new FieldModel("postalCode", "f_postal_code"),
            new FieldModel("city", "f_city"),
            new FieldModel("country", "f_country")),
    ])
    {
    }

    /// <summary>Joined as free text.</summary>
    public string AddressLine
    {
        get
        {
            // Postal code and city share one segment, and the outer Trim drops the joining space
            // when either is blank, so "" and "Paris" give "Paris".
            var city = (Get("postalCode").Trim() + " " + Get("city").Trim()).Trim();
            // Empty segments are filtered out so no stray commas appear: "1 Main St", a blank city
            // segment and "FR" give "1 Main St, FR".
            return string.Join(", ", new[] { Get("street").Trim(), city, Get("country").Trim() }
                .Where(s => s.Length > 0));
        }
    }

    public override IReadOnlyList<string> Validate() =>
        AddressLine.Length > 0 ? [] : [T("v_address")];

    protected override string BuildUri() => "geo:0,0?q=" + Rules.Esc(AddressLine);
}
