/*
 * Base for coordinate-driven URI items: it supplies the shared latitude/longitude row, adds a
 * message for each coordinate that fails to parse, and formats both values for subclasses to place
 * in their URIs.
 */
using Nfc.Core.Records;

using static Nfc.Records.Rules;

namespace Nfc.Records;

/// <summary>A location that knows its own coordinate fields, shared by geo, map-service and street-view.</summary>
public abstract class CoordinatesItem : UriRecordItem
{
    protected CoordinatesItem(string typeId, string nameKey, IReadOnlyList<FieldRow> rows) : base(typeId, nameKey, rows)
    {
    }

    protected static FieldRow CoordinateRow() => FieldRow.Of(
        new FieldModel("latitude", "f_latitude"),
        new FieldModel("longitude", "f_longitude"));

    /// <summary>
    /// Appends to the caller's list instead of returning one, so subclasses can merge these
    /// messages with their own checks.
    /// </summary>
    protected void ValidateCoordinates(List<string> errors)
    {
        if (!Rules.TryLatitude(Get("latitude"), out _))
            errors.Add(T("v_latitude"));
        if (!Rules.TryLongitude(Get("longitude"), out _))
            errors.Add(T("v_longitude"));
    }

    /// <summary>
    /// A value that fails parsing becomes 0, so BuildUri still yields a URI even when Validate has
    /// reported errors.
    /// </summary>
    protected string Lat => Rules.Num(Rules.TryLatitude(Get("latitude"), out var value) ? value : 0);
    protected string Lon => Rules.Num(Rules.TryLongitude(Get("longitude"), out var value) ? value : 0);
}
