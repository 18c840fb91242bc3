namespace Nfc.Core.Records;

/// <summary>
/// Where a record can actually be used on a phone platform.
/// </summary>
public enum PhoneSupport
{
    Supported,

    PartialOrPro,

    Unavailable,
}

/// <summary>
/// The per-platform support of a record, with string-table keys rather than text, so
/// it follows the UI language the same as everything else.
/// </summary>
public sealed record PhoneBehavior(
    PhoneSupport Android,
    string AndroidKey,
    PhoneSupport Ios,
    string IosKey)
{
    public bool IsAndroidAppRecord { get; init; }
}
