namespace Nfc.Core.Tags;

/// <summary>
/// Result of checking an NXP tag's originality signature against the factory-signed key
/// (NTAG21x READ_SIG / ECC). Distinguishes genuine NXP silicon from clones.
/// </summary>
public enum SignatureStatus
{
    /// <summary>
    /// Aspect not applicable or the check was not run.
    /// </summary>
    NotSupported,

    /// <summary>
    /// Signature verified against the NXP public key — genuine NXP.
    /// </summary>
    ValidNxp,

    /// <summary>
    /// Signature present but does not verify — non-NXP silicon or a modified/clone tag.
    /// </summary>
    Invalid,
}
