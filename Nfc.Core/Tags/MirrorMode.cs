namespace Nfc.Core.Tags;

/// <summary>
/// What NTAG424 "mirroring" puts into NDEF for each tap — UID, counter or both.
/// </summary>
public enum MirrorMode
{
    /// <summary>
    /// No mirroring configured.
    /// </summary>
    None,

    /// <summary>
    /// UID bytes mirrored.
    /// </summary>
    Uid,

    /// <summary>
    /// SUN read counter mirrored.
    /// </summary>
    Counter,

    /// <summary>
    /// UID and counter both mirrored.
    /// </summary>
    UidAndCounter,
}
