/*
 * Keeps a most-recent-first path list capped at Max entries and returns new lists without changing
 * the input. Paths match case-insensitively on Windows and macOS and exactly on other systems.
 */
namespace Nfc.Core.Config;

public static class RecentFiles
{
    public const int Max = 10;

    private static StringComparer PathComparer =>
        OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    public static List<string> Push(IEnumerable<string> list, string path)
    {
        var comparer = PathComparer;
        var result = new List<string> { path };
        foreach (var existing in list ?? Array.Empty<string>())
        {
            // Blank entries and earlier copies of the pushed path are dropped, and entries past
            // Max are skipped, so ten old paths plus a new one yield ten.
            if (string.IsNullOrWhiteSpace(existing) || comparer.Equals(existing, path) || result.Count >= Max)
                continue;
            result.Add(existing);
        }
        return result;
    }

    public static List<string> Remove(IEnumerable<string> list, string path)
    {
        var comparer = PathComparer;
        return (list ?? Array.Empty<string>()).Where(p => !comparer.Equals(p, path)).ToList();
    }
}
