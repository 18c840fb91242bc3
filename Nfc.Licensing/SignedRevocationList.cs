using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Nfc.Licensing;

/// <summary>
/// Serialisation and signature verification for the signed revocation
/// list that the agent downloads and caches. The on-the-wire format is
/// a JSON envelope:
///
/// <code>
/// {
///   "payload":   "base64 of UTF-8 JSON {format, product, issued, serials}",
///   "signature": "base64 of r||s P1363 signature over (domain || payload-bytes)"
/// }
/// </code>
///
/// Matching on "payload" instead of "re-serialise the inner" means the
/// signing and verifying sides don't have to agree on JSON canonicalisation
/// — the exact bytes over which the signature is made are what gets
/// shipped, and those are a verbatim transport.
///
/// The inner payload's <c>product</c> field is hardcoded to
/// <see cref="ProductId"/> at sign time. A revocation list file that
/// carries another product id fails verification outright rather than
/// silently applying nothing.
///
/// Distinct from the license blob's signature domain so a signed
/// revocation-list payload can never be replayed as a license, and
/// vice versa.
/// </summary>
public static class SignedRevocationList
{
    /// <summary>
    /// TryVerify rejects any other format value, so raising this makes lists already in circulation
    /// fail verification.
    /// </summary>
    public const int CurrentFormat = 1;

    private const byte ProductId = 1;

    public static string Create(
        ECDsa privateKey,
        DateTimeOffset issued,
        IEnumerable<uint> serials)
    {
        // Zero is dropped here because TryVerify rejects any list containing it; dedup and sort
        // make the signed bytes depend only on the set, e.g. {5, 0, 3, 5} becomes [3, 5].
        var payload = new Payload(
            Format: CurrentFormat,
            Product: ProductId,
            Issued: issued,
            Serials: serials.Where(s => s != 0).Distinct().Order().ToArray());

        var payloadBytes = JsonSerializer.SerializeToUtf8Bytes(payload, JsonOptions);
        // The signature covers the domain-prefixed message, not the payload bytes alone.
        var signature = privateKey.SignData(
            Message(payloadBytes), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

        var envelope = new Envelope(
            Payload: Convert.ToBase64String(payloadBytes),
            Signature: Convert.ToBase64String(signature));
        return JsonSerializer.Serialize(envelope, JsonOptions);
    }

    /// <summary>
    /// Verify the envelope against one or more trusted public keys
    /// (base64-encoded strings) and, on success, produce an in-memory
    /// <see cref="RevocationList"/>. Any tampering — signature byte flip,
    /// malformed envelope or payload, unknown format/product, a zero
    /// serial, or a key the verifier doesn't trust — rejects as
    /// <c>false</c>.
    /// </summary>
    public static bool TryVerify(
        string json,
        IEnumerable<string> trustedPublicKeys,
        out RevocationList? list)
    {
        list = null;
        // Null, empty or whitespace input fails before any parsing or key loading.
        if (string.IsNullOrWhiteSpace(json))
            return false;

        try
        {
            var envelope = JsonSerializer.Deserialize<Envelope>(json, JsonOptions);
            // A literal JSON null gives a null envelope, and an absent property arrives as null.
            if (envelope?.Payload is null || envelope.Signature is null)
                return false;

            var payloadBytes = Convert.FromBase64String(envelope.Payload);
            var signature = Convert.FromBase64String(envelope.Signature);
            var message = Message(payloadBytes);

            // Each trusted key is tried in turn; the first one whose
            // signature check succeeds accepts the envelope.
            var verified = false;
            // An empty key list leaves verified false, so nothing verifies.
            foreach (var pub in trustedPublicKeys)
            {
                // Each key is loaded and disposed inside the loop, so no key object outlives its
                // single check.
                using var key = LicenseKeys.LoadPublicKey(pub);
                if (key.VerifyData(
                    message, signature,
                    HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                {
                    verified = true;
                    break;
                }
            }
            if (!verified)
                return false;

            // The payload is parsed only after a signature matched, so unsigned bytes never reach
            // this deserialisation.
            var payload = JsonSerializer.Deserialize<Payload>(payloadBytes, JsonOptions);
            // Product check blocks a file signed for another product.
            if (payload is null
                || payload.Format != CurrentFormat
                || payload.Product != ProductId
                || payload.Serials is null)
            {
                return false;
            }
            // Create never emits zero, so a zero here means the payload did not come through
            // Create.
            if (payload.Serials.Any(static s => s == 0))
                return false;

            // Preserve the issue timestamp so the "Downloaded at" display
            // and the IsStale decision reflect the issuer's clock, not
            // the device's.
            list = new RevocationList(
                payload.Issued,
                [.. payload.Serials.Distinct().Order()]);
            return true;
        }
        // Everything the machinery in this method can throw on attacker-
        // or-disk-supplied input: malformed base64, missing required
        // fields, bad JSON schema, or a signature that fails to parse.
        // Enumerated rather than blanket-caught so an unrelated
        // implementation error still surfaces in dev.
        catch (Exception ex) when (ex is JsonException
                                     or FormatException
                                     or CryptographicException
                                     or NotSupportedException)
        {
            return false;
        }
    }

    // A distinct prefix before the signed bytes keeps this signature
    // scheme from colliding with either the license-blob scheme (which
    // signs raw payload bytes) or anything else the same key might sign
    // — defence in depth against cross-protocol signature reuse.
    private static readonly byte[] SignatureDomain = "NTCS-REVOCATIONS"u8.ToArray();

    /// <summary>
    /// Builds domain || payload; with the 16-byte domain, a 100-byte payload gives a 116-byte
    /// message.
    /// </summary>
    private static byte[] Message(byte[] payload)
    {
        var domainLen = SignatureDomain.Length;
        var msg = new byte[domainLen + payload.Length];
        var off = 0;
        new ReadOnlySpan<byte>(SignatureDomain).CopyTo(new Span<byte>(msg).Slice(off, domainLen));
        off += domainLen;
        new ReadOnlySpan<byte>(payload).CopyTo(new Span<byte>(msg).Slice(off, payload.Length));
        off += payload.Length;
        return msg;
    }

    // Property order here is load-bearing: JsonSerializer emits fields
    // in declaration order when no JsonPropertyName override is set,
    // and the signed bytes embed that exact serialisation. Clients on
    // both sides re-parse rather than trusting the wire shape, but the
    // signature covers the emitted bytes — so the producer must write
    // deterministically.
    private sealed record Payload(
        int Format,
        byte Product,
        DateTimeOffset Issued,
        uint[] Serials);

    private sealed record Envelope(string Payload, string Signature);

    /// <summary>
    /// Web defaults use camelCase names, which is why the wire fields read "payload" and
    /// "signature"; reading also ignores name case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
    };
}
