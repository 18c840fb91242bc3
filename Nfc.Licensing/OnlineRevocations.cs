namespace Nfc.Licensing;

/// <summary>
/// The signed revocation list fetched online, cached as fetched in the data directory and verified
/// against the trusted keys on every load. A failed fetch or a list that fails verification
/// leaves the cached list in force.
/// </summary>
public sealed class OnlineRevocations(string dataDirectory, IEnumerable<string> trustedKeys)
{
    private static readonly TimeSpan CheckInterval = TimeSpan.FromDays(1);
    private readonly string _path = Path.Combine(dataDirectory, "revocations.json");
    private RevocationList? _list;

    public IReadOnlyList<uint> Serials => _list?.Serials ?? [];

    /// <summary>True without a cached list or when the cached one was issued over a day ago.</summary>
    public bool IsCheckDue => _list is null || DateTimeOffset.UtcNow - _list.Issued > CheckInterval;

    public void Load() =>
        _list = File.Exists(_path) && SignedRevocationList.TryVerify(File.ReadAllText(_path), trustedKeys, out var list) ? list : null;

    /// <summary>Fetches the list from <paramref name="url"/>; true when it changed the revoked serials.</summary>
    public async Task<bool> RefreshAsync(HttpClient http, Uri url)
    {
        var json = await http.GetStringAsync(url).ConfigureAwait(false);
        if (!SignedRevocationList.TryVerify(json, trustedKeys, out var list))
            return false;
        Directory.CreateDirectory(dataDirectory);
        await File.WriteAllTextAsync(_path, json).ConfigureAwait(false);
        var changed = !list!.Serials.SequenceEqual(Serials);
        _list = list;
        return changed;
    }
}

/// <summary>HTTP handler for the revocation server: system certificate trust, with the server certificate's revocation checked.</summary>
public static class RevocationServerTrust
{
    public static HttpMessageHandler CreateHandler() => new HttpClientHandler { CheckCertificateRevocationList = true };
}
