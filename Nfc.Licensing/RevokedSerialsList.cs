using System.IO;
using System.Linq;
using System.Text.Json;

namespace Nfc.Licensing;

/// <summary>
/// The revoked-license list: authentic licenses whose serial is listed here are refused.
///
/// <para>
/// The file format is JSON: { "format": 1, "serials": [1007, 1012] }. "format" must be known
/// (currently 1), "serials" must be an array of positive integers (0 is not allowed); the result
/// is sorted and deduplicated (SortedSet).
/// </para>
/// </summary>
public static class RevokedSerialsList
{
    /// <summary>Format version of the list file.</summary>
    public const int CurrentFormat = 1;

    /// <summary>Resource name of the compiled-in list: <c>Nfc.Licensing.RevokedSerials.json</c>.</summary>
    public const string ResourceName = "Nfc.Licensing.RevokedSerials.json";

    /// <summary>
    /// Parses a list file. Sorted, deduplicated order. Errors (unknown format, wrong types,
    /// invalid serials, invalid JSON) throw FormatException.
    /// </summary>
    public static IReadOnlyList<uint> Parse(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                throw new FormatException("The revoked list must be a JSON object.");
            // A missing format, a non-integer format and any other number all get the same error.
            if (!root.TryGetProperty("format", out var f) || !f.TryGetInt32(out var fmt) || fmt != CurrentFormat)
                throw new FormatException($"Unsupported revoked list format (expected \"format\": {CurrentFormat}).");
            if (!root.TryGetProperty("serials", out var arr) || arr.ValueKind != JsonValueKind.Array)
                throw new FormatException("The revoked list has no \"serials\" array.");

            // SortedSet sorts and drops duplicates. Example: [1012, 1007, 1012] becomes [1007,
            // 1012].
            var serials = new SortedSet<uint>();
            foreach (var el in arr.EnumerateArray())
            {
                // TryGetUInt32 fails for negatives, fractions and values above 4294967295. Zero is
                // refused explicitly.
                if (el.ValueKind != JsonValueKind.Number || !el.TryGetUInt32(out var s) || s == 0)
                    throw new FormatException($"Invalid license serial in the revoked list: {el}.");
                serials.Add(s);
            }
            return [.. serials]; // deterministic, no duplicates
        }
        catch (JsonException e)
        {
            // Wraps the JSON error, so callers only need to catch FormatException.
            throw new FormatException("The revoked list is not valid JSON.", e);
        }
    }

    /// <summary>
    /// Compiled-in list from the resource. Missing or unparseable → empty list (no errors at app boot).
    /// </summary>
    internal static IReadOnlyList<uint> LoadEmbedded()
    {
        using var stream = typeof(RevokedSerialsList).Assembly.GetManifestResourceStream(ResourceName);
        // With no embedded resource, no serial is revoked.
        if (stream is null)
            return [];
        using var reader = new StreamReader(stream);
        try
        {
            return Parse(reader.ReadToEnd());
        }
        catch (FormatException)
        {
            // An unreadable embedded list also yields no revocations, so the app still starts and
            // every authentic serial is accepted.
            return [];
        }
    }
}

/// <summary>
/// A revoked-license list with its issue time.
/// </summary>
public sealed record RevocationList(DateTimeOffset Issued, IReadOnlyList<uint> Serials);
