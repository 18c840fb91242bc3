namespace Nfc.Core.Help;

/// <summary>A run of text inside a paragraph, list item, or table cell.</summary>
/// <param name="Kind">Whether the run is plain text, bold, code, or a hyperlink.</param>
/// <param name="Text">The visible text of the run.</param>
/// <param name="Target">The hyperlink target when <paramref name="Kind"/> is <see cref="HelpInlineKind.Link"/>.</param>
public sealed record HelpInline(HelpInlineKind Kind, string Text, string? Target = null);

/// <summary>A block of topic content.</summary>
public abstract record HelpBlock;

/// <summary>A subheading block inside a topic.</summary>
/// <param name="Text">The heading text.</param>
public sealed record HelpHeading(string Text) : HelpBlock;

/// <summary>A paragraph of prose (or a note written as a paragraph).</summary>
/// <param name="Text">The paragraph text.</param>
public sealed record HelpParagraph(string Text) : HelpBlock;

/// <summary>A bulleted or numbered list.</summary>
/// <param name="Ordered">True for a numbered list.</param>
/// <param name="Items">The list items.</param>
public sealed record HelpList(bool Ordered, IReadOnlyList<string> Items) : HelpBlock;

/// <summary>A table with a header row and data rows.</summary>
/// <param name="Header">The header cells.</param>
/// <param name="Rows">The body rows.</param>
public sealed record HelpTable(IReadOnlyList<string> Header, IReadOnlyList<IReadOnlyList<string>> Rows) : HelpBlock;

/// <summary>A note callout (a quote that starts with a marker line such as "> [!TIP]").</summary>
/// <param name="Kind">The call-out kind from the marker, e.g. "TIP", "NOTE" or "WARNING"; empty for a plain quote.</param>
/// <param name="Text">The note text.</param>
public sealed record HelpNote(string Kind, string Text) : HelpBlock;

/// <summary>A code or example block, rendered verbatim.</summary>
/// <param name="Text">The verbatim content.</param>
public sealed record HelpCode(string Text) : HelpBlock;

/// <summary>
/// One user-guide topic: its deep-link identifier, title, the section it belongs to, its parsed
/// block content, and a plain-text copy used by search.
/// </summary>
/// <param name="Id">The unique topic id.</param>
/// <param name="Title">The topic title.</param>
/// <param name="SectionId">The id of the section this topic belongs to.</param>
/// <param name="Blocks">The topic's parsed content.</param>
public sealed record HelpTopic(string Id, string Title, string SectionId, IReadOnlyList<HelpBlock> Blocks)
{
    /// <summary>True when this topic is a section landing page rather than a sub-page.</summary>
    public bool IsSectionIntro => Id == SectionId;

    /// <summary>The plain-text form of the topic content (used by the full-text search fallback).</summary>
    public string PlainText { get; } = string.Join(" ", Blocks.Select(b => b switch
    {
        HelpHeading h => h.Text,
        HelpParagraph p => p.Text,
        HelpList l => string.Join(" ", l.Items),
        HelpTable t => string.Join(" ", t.Header.Concat(t.Rows.SelectMany(r => r))),
        HelpNote n => n.Text,
        HelpCode c => c.Text,
        _ => "",
    }));
}

/// <summary>A top-level help section: its id, title, and the ordered topics (the first is the section intro).</summary>
/// <param name="Id">The unique section id.</param>
/// <param name="Title">The section's display title.</param>
/// <param name="Topics">The section's topics; the first is the section intro.</param>
public sealed record HelpSection(string Id, string Title, IReadOnlyList<HelpTopic> Topics)
{
    /// <summary>The section's landing page (its first topic).</summary>
    public HelpTopic Intro => Topics[0];
}
