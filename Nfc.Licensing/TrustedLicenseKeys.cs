namespace Nfc.Licensing;

/// <summary>
/// License public keys trusted at verification time, oldest to newest.
///
/// Any license or revocation list signed by a key absent from this list
/// is rejected rather than trusted. Old entries are never removed: a
/// license outlives whatever key signed it, so every public half that
/// has ever shipped stays here while anything it signed is still in
/// circulation.
///
/// The private halves are issuer-side material and must never reach
/// this list, this repository, or any client machine.
/// </summary>
public static class TrustedLicenseKeys
{
    /// <summary>
    /// Production signing key. Only the public half is in the codebase.
    /// </summary>
    public const string Production2026 =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEtcKSO2JUKaGUSVLLYcbRi5lIug2lIoeNT2JRLMrelrWDo+qfnH70iOgXhiuhEtVl4oo9ilhNlWiPmEM6ZbxcZA==";

    /// <summary>
    /// Append new keys at the end; TryVerify accepts on the first key that matches, so order only
    /// changes which key is tried first.
    /// </summary>
    public static IReadOnlyList<string> Production { get; } = new[]
    {
        Production2026,
    };

    /// <summary>
    /// Each call builds a fresh verifier over these keys and the embedded serials.
    /// </summary>
    public static LicenseVerifier CreateVerifier()
        => new(Production, revokedSerials: RevokedSerials);

    /// <summary>
    /// Serials shipped inside the verifier build itself, so a revocation
    /// takes effect without waiting for the agent to refresh its
    /// downloaded revocation list.
    /// </summary>
    public static IReadOnlyList<uint> RevokedSerials { get; } =
        RevokedSerialsList.LoadEmbedded();
}
