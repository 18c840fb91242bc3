/*
 * Records for a saved workspace: a format tag and version, a name, typed items holding string
 * key-value pairs, and series-writing settings whose optional fields default to off or null.
 * Create stamps the current format id and version and copies the items into a list.
 */
namespace Nfc.Core.Config;

public sealed record ItemConfig(string Type, Dictionary<string, string> Values);

public sealed record SeriesConfig(
    bool IsSeries,
    int Count,
    bool Unlimited,
    bool WipeBeforeWrite = false,
    string? Protection = null,
    bool EnableCounter = false,
    bool ProtectCounterWithPassword = false,
    int? FirstProtectedPage = null,
    int? AuthLimit = null,
    string? Pack = null,
    bool LockConfiguration = false);

public sealed record WorkspaceConfig(
    string Format,
    int Version,
    string Name,
    List<ItemConfig> Items,
    SeriesConfig Series)
{
    public const string FormatId = "nfc-tag-creator-workspace";

    public const int CurrentVersion = 1;

    public static WorkspaceConfig Create(string name, IEnumerable<ItemConfig> items, SeriesConfig series) =>
        new(FormatId, CurrentVersion, name, items.ToList(), series);
}
