namespace Nfc.Core.Tags;

/// <summary>
/// How an access password actually gates reads and writes. The single labelling decision that
/// drives most of the password UI.
/// </summary>
public enum ProtectionKind
{
    /// <summary>
    /// No password; memory access is unrestricted (or the tag answers with per-block locks
    /// instead).
    /// </summary>
    None,

    /// <summary>
    /// Single password that gates read AND write (NTAG21x, UltralightEV1, MIFARE Ultralight C,
    /// MIFARE Plus Read issuer write key).
    /// </summary>
    Password,

    /// <summary>
    /// Permanent write-lock (NTAG21x WRITE lock, Type 5 LCK_BLI, DESFire App Master Key forbid,
    /// Plus permanent commitment). Cannot be undone.
    /// </summary>
    Permanent,

    /// <summary>
    /// Independent read and write passwords (NTAG424 RWD, Plus EV1 AES write key, …).
    /// </summary>
    ReadWritePassword,

    /// <summary>
    /// NTAG I2C "PROT" mode: PASSWD covers read and write, LOCK_USER covers writes only, and a
    /// successful read-auth unlocks writes — the classic "the password protects writes but reads
    /// still work" complaint. PERM_LOCK is the harder write gate.
    /// </summary>
    ReadPasswordAndPermanent,
}
