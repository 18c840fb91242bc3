using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace Nfc.Core.Help;

/// <summary>
/// Loads the manual from the embedded resources.
///
/// The manual lives as Markdown under <c>Help/&lt;language&gt;/NN-section.md</c> and is embedded
/// into the assembly. The section id is the file name without its numeric prefix, which keeps
/// the files sorted by hand while renames of the id stay possible.
/// </summary>
public sealed partial class HelpCatalog
{
    public const string FallbackLanguage = "en";

    /// <param name="files">language → file stem → Markdown.</param>
    /// <param name="fallback">Missing files and missing topics are taken from here, so a
    /// half-translated section still opens.</param>
    public static HelpCatalog Parse(
        string language,
        IReadOnlyDictionary<string, string> files,
        IReadOnlyDictionary<string, string>? fallback = null)
    {
        var names = files.Keys.Concat(fallback?.Keys ?? [])
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.OrdinalIgnoreCase);

        var sections = new List<HelpSection>();
        foreach (var name in names)
        {
            var primary = files.TryGetValue(name, out var md) ? ParseSection(name, md) : null;
            var fallbackSection = fallback != null && fallback.TryGetValue(name, out var en) ? ParseSection(name, en) : null;
            var section = primary ?? fallbackSection!;

            if (primary != null && fallbackSection != null)
                // translated prose first, then whatever was left untranslated
                section = primary with
                {
                    Topics = [.. primary.Topics,
                              .. fallbackSection.Topics.Where(b => primary.Topics.All(p =>
                                     !p.Id.Equals(b.Id, StringComparison.OrdinalIgnoreCase)))]
                };
            sections.Add(section);
        }
        return new HelpCatalog(language, sections);
    }

    public string Language { get; }
    public IReadOnlyList<HelpSection> Sections { get; }

    public IEnumerable<HelpTopic> Topics => Sections.SelectMany(s => s.Topics);

    private HelpCatalog(string language, IReadOnlyList<HelpSection> sections)
    {
        Language = language;
        Sections = sections;
        _topics = new Dictionary<string, HelpTopic>(StringComparer.OrdinalIgnoreCase);
        foreach (var t in Topics)
            _topics.TryAdd(t.Id, t);
    }

    private readonly Dictionary<string, HelpTopic> _topics;

    public HelpTopic? Find(string? id) =>
        id != null && _topics.TryGetValue(id, out var t) ? t : null;

    public HelpSection? SectionOf(HelpTopic topic) =>
        Sections.FirstOrDefault(s => s.Id == topic.SectionId);

    /// <summary>
    /// Words of the question, not one literal string: "counter protection" has to find the
    /// page whose heading reads "Counter protection", and a search that answers "no results"
    /// to it is worse than no search at all.
    /// </summary>
    public IReadOnlyList<HelpTopic> Search(string query)
    {
        var words = query.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (words.Length == 0) return [];

        // every word has to be somewhere on the page — heading or body — but a title hit is the
        // page the user came for, so it sorts first
        return Topics.Select(t => (t, title: words.All(w => t.Title.Contains(w, StringComparison.CurrentCultureIgnoreCase)),
                                      any: words.All(w => t.Title.Contains(w, StringComparison.CurrentCultureIgnoreCase) ||
                                                          t.PlainText.Contains(w, StringComparison.CurrentCultureIgnoreCase))))
                     .Where(x => x.any)
                     .OrderByDescending(x => x.title)
                     .Select(x => x.t)
                     .ToList();
    }

    /// <summary>Languages that have at least one embedded section, sorted for a menu.</summary>
    public static IReadOnlyList<string> AvailableLanguages() =>
        ResourceFiles().Select(r => r.lang).Distinct(StringComparer.OrdinalIgnoreCase).Order().ToList();

    public static HelpCatalog Load(string language)
    {
        var all = ResourceFiles().ToList();
        var english = all.Where(f => f.lang.Equals(FallbackLanguage, StringComparison.OrdinalIgnoreCase))
                         .ToDictionary(f => f.file, f => Read(f.resource), StringComparer.OrdinalIgnoreCase);
        var wanted = all.Where(f => f.lang.Equals(language, StringComparison.OrdinalIgnoreCase))
                        .ToDictionary(f => f.file, f => Read(f.resource), StringComparer.OrdinalIgnoreCase);

        return Parse(language, wanted, english);
    }

    internal static string Read(string resource)
    {
        using var s = typeof(HelpCatalog).Assembly.GetManifestResourceStream(resource)!;
        using var r = new StreamReader(s, Encoding.UTF8);
        return r.ReadToEnd();
    }

    private const string ResourcePrefix = "help/";

    private static IEnumerable<(string lang, string file, string resource)> ResourceFiles()
    {
        foreach (var name in typeof(HelpCatalog).Assembly.GetManifestResourceNames())
        {
            var n = name.Replace('\\', '/');
            if (!n.StartsWith(ResourcePrefix, StringComparison.OrdinalIgnoreCase) ||
                !n.EndsWith(".md", StringComparison.OrdinalIgnoreCase))
                continue;
            var parts = n[ResourcePrefix.Length..].Split('/');
            if (parts.Length == 2)
                yield return (parts[0], parts[1], name);
        }
    }

    // ------------------------------------------------------------------
    // Markdown subset
    //
    // Only what the manual uses, and nothing more: a renderer that half-supports Markdown
    // produces something wrong that nobody notices. Headings, paragraphs, lists, tables,
    // blockquotes, code blocks, inline code, bold and links. No nested lists, no images,
    // no raw HTML.
    // ------------------------------------------------------------------

    // A heading carries its own address: "Tag protection {#protection-counter}". Titles
    // translate, ids do not.
    [GeneratedRegex(@"^(?<title>.*?)\s*\{#(?<id>[A-Za-z0-9_\-]+)\}\s*$")]
    private static partial Regex HeadingId();

    // "1. text" is "1. " plus the item — the marker has to go or every numbered step renders
    // as two
    [GeneratedRegex(@"^\d+\.\s+")]
    private static partial Regex OrderedItem();

    // ">" starts a quote, and a quote line that is only a kind marker — "> [!TIP]" — starts a note.
    [GeneratedRegex(@"^\s*>\s?\[!(?<kind>[A-Z]+)\]\s*$")]
    private static partial Regex NoteStart();

    private static (string, string) SplitHeading(string text, string fallbackId)
    {
        var m = HeadingId().Match(text.Trim());
        return m.Success ? (m.Groups["title"].Value.Trim(), m.Groups["id"].Value) : (text.Trim(), fallbackId);
    }

    public static string SectionIdFromFile(string fileName)
    {
        var name = Path.GetFileNameWithoutExtension(fileName);
        var dash = name.IndexOf('-');
        return dash > 0 && name[..dash].All(char.IsDigit) ? name[(dash + 1)..] : name;
    }

    private static HelpSection ParseSection(string fileName, string markdown)
    {
        var id = SectionIdFromFile(fileName);
        var title = id;
        var topics = new List<HelpTopic>();

        var topicId = id;
        var topicTitle = id;
        var blocks = new List<HelpBlock>();

        void FlushTopic()
        {
            topics.Add(new HelpTopic(topicId, topicTitle, id, blocks.ToList()));
            blocks.Clear();
        }

        var lines = markdown.Replace("\r\n", "\n").Split('\n');
        var paragraph = new List<string>();
        void FlushParagraph()
        {
            if (paragraph.Count > 0)
                blocks.Add(new HelpParagraph(string.Join(" ", paragraph)));
            paragraph.Clear();
        }

        bool first = true;
        for (var i = 0; i < lines.Length; i++)
        {
            var raw = lines[i];
            var line = raw.Trim();

            if (line.StartsWith("# ", StringComparison.Ordinal) && first)
            {
                (title, id) = SplitHeading(line[2..], id);
                topicId = id;
                topicTitle = title;
                first = false;
                continue;
            }
            if (line.StartsWith("## ", StringComparison.Ordinal))
            {
                FlushParagraph();
                FlushTopic();
                (topicTitle, topicId) = SplitHeading(line[3..], $"{id}-{topics.Count}");
                continue;
            }
            if (line.StartsWith("### ", StringComparison.Ordinal))     // one level only, on purpose
            {
                FlushParagraph();
                blocks.Add(new HelpHeading(line[4..].Trim()));
                continue;
            }
            if (line.Length == 0) { FlushParagraph(); continue; }

            if (line.StartsWith("```", StringComparison.Ordinal))
            {
                FlushParagraph();
                var code = new List<string>();
                i++;
                while (i < lines.Length && !lines[i].Trim().StartsWith("```", StringComparison.Ordinal))
                    code.Add(lines[i++]);
                blocks.Add(new HelpCode(string.Join("\n", code)));
                continue;
            }

            if (line.StartsWith('>'))
            {
                FlushParagraph();
                // ">" is a quote, and a quote whose first line is only a kind marker is a note.
                var kind = "";
                var start = NoteStart().Match(raw);
                if (start.Success)
                {
                    kind = start.Groups["kind"].Value;
                    i++;                     // the marker line itself carries no text
                }

                var quote = new List<string>();
                while (i < lines.Length && lines[i].Trim().StartsWith('>'))
                {
                    var body = lines[i].Trim()[1..].Trim();
                    quote.Add(body);
                    i++;
                }
                i--;   // the outer loop will step past what we just read
                blocks.Add(new HelpNote(kind, string.Join(" ", quote.Where(t => t.Length > 0))));
                continue;
            }

            if (line.StartsWith('|'))
            {
                FlushParagraph();
                var rows = new List<IReadOnlyList<string>>();
                for (; i < lines.Length && lines[i].Trim().StartsWith('|'); i++)
                {
                    var cells = SplitRow(lines[i].Trim());
                    // the separator row ("---|---") is structure, not data
                    if (cells.All(c => c.Length > 0 && c.All(ch => ch == ' ' || ch == '-' || ch == ':')))
                        continue;
                    rows.Add(cells);
                }
                i--;
                if (rows.Count > 0)
                    blocks.Add(new HelpTable(rows[0], rows.Skip(1).ToList()));
                continue;
            }

            var bullet = line.StartsWith("- ", StringComparison.Ordinal) || line.StartsWith("* ", StringComparison.Ordinal);
            var ordered = OrderedItem().IsMatch(line);
            if ((bullet || ordered) && !raw.StartsWith("  ", StringComparison.Ordinal))
            {
                FlushParagraph();
                var items = new List<string>();
                for (; i < lines.Length; i++)
                {
                    var l = lines[i];
                    var trimmed = l.Trim();
                    if (trimmed.Length == 0) break;
                    var isItem = !l.StartsWith("  ", StringComparison.Ordinal) &&
                                 (ordered ? OrderedItem().IsMatch(trimmed)
                                          : trimmed.StartsWith("- ", StringComparison.Ordinal) || trimmed.StartsWith("* ", StringComparison.Ordinal));
                    if (isItem)
                        items.Add(ordered ? OrderedItem().Replace(trimmed, "") : trimmed[2..].Trim());
                    else if (l.StartsWith("  ", StringComparison.Ordinal) && items.Count > 0)
                        items[^1] = items[^1] + " " + trimmed;   // continuation of the item above
                    else break;
                }
                i--;
                blocks.Add(new HelpList(ordered, items));
                continue;
            }

            paragraph.Add(line);
        }
        FlushParagraph();
        FlushTopic();

        return new HelpSection(id, title, topics);
    }

    private static IReadOnlyList<string> SplitRow(string row)
    {
        var trimmed = row.Trim();
        if (trimmed.StartsWith('|')) trimmed = trimmed[1..];
        if (trimmed.EndsWith('|')) trimmed = trimmed[..^1];
        return trimmed.Split('|').Select(c => c.Trim()).ToList();
    }

    // ------------------------------------------------------------------
    // Inline markup: **bold**, `code`, [text](target)
    // ------------------------------------------------------------------

    [GeneratedRegex("""\*\*(?<bold>.+?)\*\*|`(?<code>[^`]+)`|\[(?<ltext>[^\]]+)\]\((?<target>[^\)\s]+)\)""")]
    private static partial Regex InlineToken();

    public static IReadOnlyList<HelpInline> ParseInline(string text)
    {
        var result = new List<HelpInline>();
        var at = 0;
        foreach (Match m in InlineToken().Matches(text))
        {
            if (m.Index > at)
                result.Add(new HelpInline(HelpInlineKind.Text, text[at..m.Index]));
            if (m.Groups["bold"].Success)
                result.Add(new HelpInline(HelpInlineKind.Bold, m.Groups["bold"].Value));
            else if (m.Groups["code"].Success)
                result.Add(new HelpInline(HelpInlineKind.Code, m.Groups["code"].Value));
            else
                result.Add(new HelpInline(HelpInlineKind.Link, m.Groups["ltext"].Value, m.Groups["target"].Value));
            at = m.Index + m.Length;
        }
        if (at < text.Length)
            result.Add(new HelpInline(HelpInlineKind.Text, text[at..]));
        return result;
    }

    /// <summary>
    /// Internal (topic) links whose target must exist, so that renaming a topic can be caught
    /// instead of silently pointing the help window at nothing.
    /// </summary>
    public IEnumerable<(HelpTopic from, string target)> InternalLinks() =>
        from t in Topics
        from b in t.Blocks
        let texts = b switch
        {
            HelpParagraph p => [p.Text],
            HelpList l => l.Items,
            HelpNote n => [n.Text],
            HelpTable tb => tb.Header.Concat(tb.Rows.SelectMany(r => r)),
            _ => Array.Empty<string>()
        }
        from text in texts
        from run in ParseInline(text)
        where run.Kind == HelpInlineKind.Link && run.Target.StartsWith('#')
        select (t, run.Target[1..]);
}
