namespace Nfc.Licensing;

/// <summary>
/// Result of validating an authentic license: who it is for, which serial, how far it reaches,
/// the edition (+ its features) and the issue date. No expiry — a license granted for N stays
/// no matter how time passes or how the calendar changes.
/// </summary>
public sealed record LicenseInfo(string Name, uint Serial, byte MaxMajor, LicenseType Type, DateOnly Issued,
    LicenseFeature Features = LicenseFeature.Base)
{
    /// <summary>True if this license carries the given edition feature.</summary>
    public bool Has(LicenseFeature feature) => (Features & feature) == feature;
}
