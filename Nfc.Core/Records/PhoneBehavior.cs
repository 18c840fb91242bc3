namespace Nfc.Core.Records;

public enum PhoneSupport { Full, Partial, None }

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
