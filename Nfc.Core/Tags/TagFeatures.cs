using System;

namespace Nfc.Core.Tags;

/// <summary>
/// Capability flags for an NFC tag family or a concrete tag. Every protocol type ORs together
/// whatever subset it actually supports, and the UI binds against these flags instead of hardcoding
/// per-chip knowledge.
/// </summary>
[Flags]
public enum TagFeatures
{
    /// <summary>
    /// No capabilities.
    /// </summary>
    None = 0,

    /// <summary>
    /// All reads and writes are gated by a 32-bit password.
    /// </summary>
    Password = 1 << 0,

    /// <summary>
    /// There is a write-protection bit that, once set, is permanent.
    /// </summary>
    PermanentLock = 1 << 1,

    /// <summary>
    /// The tag exposes a value that increments on each successful read/tap.
    /// </summary>
    Counter = 1 << 2,

    /// <summary>
    /// The tag stores an ECC originality signature that the app can verify against NXP's key.
    /// </summary>
    OriginalitySignature = 1 << 3,

    /// <summary>
    /// The tag can embed its UID (and optionally its counter) into NDEF messages on each tap.
    /// </summary>
    UidMirror = 1 << 4,

    /// <summary>
    /// Reads and writes have separate passwords (NTAG424 RWD).
    /// </summary>
    SeparateReadPassword = 1 << 5,

    /// <summary>
    /// The tag supports the NTAG I2C advanced password protection (PROT/CFGLCK/NFC_PROT bits).
    /// </summary>
    AdvancedPassword = 1 << 6,

    /// <summary>
    /// The tag can permanently lock its own configuration block (NTAG I2C CFGLCK).
    /// </summary>
    ConfigLock = 1 << 7,

    /// <summary>
    /// The tag holds an NFC Forum capability container.
    /// </summary>
    Capability = 1 << 8,

    /// <summary>
    /// The tag answers FAST_READ (a page range in one command).
    /// </summary>
    FastRead = 1 << 9,

    /// <summary>
    /// Dynamic lock bits sit at their default place, without a Lock Control TLV.
    /// </summary>
    ImplicitLock = 1 << 10,
}
