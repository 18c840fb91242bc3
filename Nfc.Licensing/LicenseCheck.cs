namespace Nfc.Licensing;

/// <summary>Outcome of a license validation.</summary>
public enum LicenseStatus
{
    /// <summary>No name or no key entered at all.</summary>
    Missing,
    /// <summary>Signature does not verify against any known public key.</summary>
    InvalidSignature,
    /// <summary>Key string is not in the expected format.</summary>
    Malformed,
    /// <summary>
    /// Key in the recognised legacy format, which is no longer accepted. Deliberately NOT
    /// <see cref="Malformed"/>, so it can be reported separately.
    /// </summary>
    LegacyKey,
    /// <summary>Payload version the app does not understand.</summary>
    UnsupportedFormat,
    /// <summary>License is for a different product.</summary>
    WrongProduct,
    /// <summary>Running app major version above the licensed maximum.</summary>
    VersionTooNew,
    /// <summary>Authentic license, but its serial is on the revoked list.</summary>
    Revoked,
    /// <summary>Valid (authentic, license for our product, version within range).</summary>
    Valid
}

/// <summary>
/// Result of a license validation: outcome plus, for <see cref="LicenseStatus.Valid"/>,
/// the validated license info.
/// </summary>
public sealed record LicenseCheck(LicenseStatus Status, LicenseInfo? Info = null)
{
    /// <summary>
    /// Only Valid counts; VersionTooNew and Revoked also carry Info but are still refused, so
    /// callers must check this rather than whether Info is set.
    /// </summary>
    public bool IsValid => Status == LicenseStatus.Valid;
}
