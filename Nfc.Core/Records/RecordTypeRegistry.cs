using Nfc.Core.Ndef;

namespace Nfc.Core.Records;

/// <summary>
/// Het catalogus-onderdeel: welke soorten record er zijn.
/// </summary>
public interface IRecordType
{
    string Id { get; }
    string DisplayName { get; }

    RecordItem Create();

    /// <summary>
    /// Herkent een record als dit type. De catalogus probeert de soorten in
    /// <see cref="ParseOrder"/>-volgorde.
    /// </summary>
    bool TryParse(NdefRecord record, out RecordItem item);

    /// <summary>Proefvolgorde bij terugherkennen. Hoog voor de schrale catch-all.</summary>
    int ParseOrder => 0;
}

/// <summary>Vaste catalogus, zelf aangeleverd.</summary>
public sealed class RecordTypeRegistry
{
    private readonly List<IRecordType> _types;

    public RecordTypeRegistry(IEnumerable<IRecordType> types)
    {
        // The sequence is enumerated once and copied here.
        _types = types.ToList();
    }

    public IReadOnlyList<IRecordType> Types => _types;

    /// <summary>
    /// Ids are compared case-insensitively. The first match in catalogue order wins, and null is
    /// returned when none match.
    /// </summary>
    public IRecordType Find(string id) =>
        _types.FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase));

    public RecordItem TryParse(NdefRecord record)
    {
        // OrderBy is stable, so types with equal ParseOrder keep their supplied order. The first
        // type that recognises the record wins. The result is null when no type does.
        foreach (var type in _types.OrderBy(t => t.ParseOrder))
        {
            if (type.TryParse(record, out var item)) return item;
        }
        return null;
    }
}
