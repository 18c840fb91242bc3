/*
 * Defines three record items that each produce a URI: a web URL with an optional tag mirror
 * placeholder, a URI with any scheme, and a search-engine query URL. Each keeps its input in named
 * form fields, reports localized problems from Validate, and supplies its URI text through a
 * BuildUri override on the UriRecordItem base. UrlItem and CustomUrlItem also have static Parse
 * methods that rebuild an item from an NDEF record, or return null when the record does not fit.
 */
using System.Text.RegularExpressions;
using Nfc.Core.Ndef;
using Nfc.Core.Records;
using Nfc.Core.Tags;

namespace Nfc.Records;

public sealed class UrlItem : UriRecordItem, IMirrorItem
{
    public const string TypeId = "url";

    public UrlItem() : base(TypeId, "t_url", new[]
    {
        FieldRow.Of(new FieldModel("url", "f_url")),
        FieldRow.Of(FieldModel.Choice("mirror", "f_mirror", new[]
        {
            new ChoiceOption(nameof(MirrorMode.None), "mirror_none"),
            new ChoiceOption(nameof(MirrorMode.Uid), "mirror_uid"),
            new ChoiceOption(nameof(MirrorMode.Counter), "mirror_cnt"),
            new ChoiceOption(nameof(MirrorMode.UidAndCounter), "mirror_uid_cnt")
        }))
    })
    {
    }

    public string Url
    {
        // TypeId is "url", so this reads and writes the same "url" field declared in the
        // constructor.
        get => Get(TypeId);
        set => Set(TypeId, value);
    }

    public MirrorMode Mirror
    {
        // An empty or unrecognized stored value falls back to MirrorMode.None.
        get => Enum.TryParse<MirrorMode>(Get("mirror"), out var m) ? m : MirrorMode.None;
        set => Set("mirror", value.ToString());
    }

    public override IReadOnlyList<string> Validate()
        => Rules.TryWebUrl(Url, out _) ? Array.Empty<string>() : new[] { Rules.T("v_url") };

    protected override string BuildUri()
        => (Rules.TryWebUrl(Url, out var n) ? n : Url) + TagMirror.Placeholder(Mirror);

    /// <summary>
    /// The http or https prefix is matched without regard to case; any other scheme returns null.
    /// </summary>
    public static UrlItem? Parse(NdefRecord r)
        => r.TryGetUri(out var uri) && (uri.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                                        || uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            ? new UrlItem { Url = uri }
            : null;
}

public sealed class CustomUrlItem : UriRecordItem
{
    public const string TypeId = "customUrl";

    public CustomUrlItem() : base(TypeId, "t_custom_url", new[]
    {
        FieldRow.Of(new FieldModel("uri", "f_uri"))
    })
    {
    }

    public string Uri
    {
        get => Get("uri");
        set => Set("uri", value);
    }

    public override IReadOnlyList<string> Validate()
        => Regex.IsMatch(Uri.Trim(), "^[A-Za-z][A-Za-z0-9+.\\-]*:\\S+$")
            ? Array.Empty<string>()
            : new[] { Rules.T("v_uri") };

    protected override string BuildUri() => Uri.Trim();

    /// <summary>
    /// Any record that yields a URI is accepted, whatever its scheme.
    /// </summary>
    public static CustomUrlItem? Parse(NdefRecord r)
        => r.TryGetUri(out var uri) ? new CustomUrlItem { Uri = uri } : null;
}

public sealed class SearchItem : UriRecordItem
{
    public const string TypeId = "search";

    private static readonly (string Id, string Label, string Template)[] Engines =
    {
        ("google", "Google", "https://www.google.com/search?q={0}"),
        ("bing", "Bing", "https://www.bing.com/search?q={0}"),
        ("duckduckgo", "DuckDuckGo", "https://duckduckgo.com/?q={0}"),
        ("yahoo", "Yahoo", "https://search.yahoo.com/search?p={0}"),
        ("youtube", "YouTube", "https://www.youtube.com/results?search_query={0}")
    };

    public SearchItem() : base(TypeId, "t_search", new[]
    {
        FieldRow.Of(FieldModel.Choice("engine", "f_engine",
            Engines.Select(e => new ChoiceOption(e.Id, e.Label)))),
        FieldRow.Of(new FieldModel("query", "f_query"))
    })
    {
    }

    public override IReadOnlyList<string> Validate()
    {
        var issues = new List<string>();
        Rules.Required(issues, Get("query"), "f_query");
        return issues;
    }

    protected override string BuildUri()
        => string.Format(Engines.First(e => e.Id == Get("engine")).Template, Rules.Esc(Get("query")));
}
