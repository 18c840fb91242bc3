namespace Nfc.Core.Tags;

/// <summary>
/// Structural role of a block/page within an NFC tag's memory map.
/// Used by the UI to colour the memory grid (the Proxmark/TagExplorer pattern).
/// </summary>
public enum MemoryKind
{
    /// <summary>
    /// UID / manufacturer code bytes, serial number.
    /// </summary>
    Uid,

    /// <summary>
    /// Static lock bits, dynamic lock bits, block-lock structures.
    /// </summary>
    Lock,

    /// <summary>
    /// NDEF capability container.
    /// </summary>
    CapabilityContainer,

    /// <summary>
    /// Ordinary user data / NDEF storage.
    /// </summary>
    User,

    /// <summary>
    /// Dynamic lock bits at the end of user memory.
    /// </summary>
    DynamicLock,

    /// <summary>
    /// Configuration block (AUTH0, AUTH1, NTAG access control).
    /// </summary>
    Config,

    /// <summary>
    /// Password or key material.
    /// </summary>
    Password,

    /// <summary>
    /// NXP MIFARE Application Directory sector / block.
    /// </summary>
    Mad,

    /// <summary>
    /// Per-sector trailer: MIFARE access bits + Key A + Key B in one place.
    /// </summary>
    Trailer,

    /// <summary>
    /// Data block with no special role.
    /// </summary>
    Data,
}
