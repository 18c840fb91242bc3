using App.Avalonia.Themes;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

using Nfc.Core.Help;
using Nfc.Core.Localization;
using Nfc.Core.Theming;

namespace App.Avalonia;

/// <summary>
/// The manual (<see cref="HelpCatalog"/>) in one window: the topics on the left, the chosen
/// topic on the right. One window at a time; F1 in a window opens it at that window's topic.
/// </summary>
public sealed class HelpWindow : Window
{
    private static HelpWindow? _open;

    private readonly HelpCatalog _catalog = HelpCatalog.Load(Translator.Instance.Language);
    private readonly ListBox _topics;
    private readonly TextBox _search = new() { Watermark = Translator.T("help_search"), Margin = new Thickness(0, 0, 0, 6) };
    private HelpTopic? _shown;
    private readonly StackPanel _page = new() { Spacing = 8, Margin = new Thickness(20) };

    private HelpWindow()
    {
        Title = Translator.T("help_title");
        Width = 960;
        Height = 680;
        _topics = new ListBox
        {
            ItemsSource = _catalog.Topics.ToList(),
            ItemTemplate = new FuncDataTemplate<HelpTopic>((t, _) => new TextBlock
            {
                Text = t?.Title, FontWeight = t?.IsSectionIntro == true ? FontWeight.SemiBold : FontWeight.Normal,
                Margin = new Thickness(t?.IsSectionIntro == true ? 0 : 12, 0, 0, 0)
            })
        };
        _topics.SelectionChanged += (_, _) => { if (_topics.SelectedItem is HelpTopic t) ShowPage(t); };
        _search.TextChanging += (_, _) => Filter(_search.Text);
        DockPanel.SetDock(_search, Dock.Top);
        var left = new DockPanel { Width = 260, Children = { _search, _topics } };
        DockPanel.SetDock(left, Dock.Left);
        Content = new DockPanel { Children = { left, new ScrollViewer { Content = _page } } };
        Closed += (_, _) => _open = null;
    }

    public static void ShowTopic(string? topic)
    {
        _open ??= new HelpWindow();
        _open._search.Text = "";
        _open._topics.SelectedItem = _open._catalog.Find(topic) ?? _open._catalog.Topics.FirstOrDefault();
        _open.Show();
        _open.Activate();
    }

    public static void CloseIfOpen() => _open?.Close();

    public static void AttachF1(Window window, Func<string> topic) =>
        window.AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key != Key.F1) return;
            e.Handled = true;
            ShowTopic(topic());
        }, RoutingStrategies.Tunnel);

    /// <summary>The search's hits, the first one shown; an empty box lists every topic and keeps the page.</summary>
    private void Filter(string? text)
    {
        var all = string.IsNullOrWhiteSpace(text);
        var topics = all ? _catalog.Topics.ToList() : _catalog.Search(text!);
        var shown = _shown;
        _topics.ItemsSource = topics;
        _topics.SelectedItem = all ? shown : topics.FirstOrDefault();
    }

    private void ShowPage(HelpTopic topic)
    {
        _shown = topic;
        _page.Children.Clear();
        _page.Children.Add(new TextBlock { Text = _catalog.SectionOf(topic)?.Title, Foreground = ThemeBrushes.TextMuted });
        _page.Children.Add(new TextBlock { Text = topic.Title, FontSize = 20, FontWeight = FontWeight.Bold });
        foreach (var block in topic.Blocks)
            _page.Children.Add(block switch
            {
                HelpHeading h => new TextBlock { Text = h.Text, FontSize = 16, FontWeight = FontWeight.SemiBold },
                HelpList l => Text(l.Items.Select((item, i) => (l.Ordered ? $"{i + 1}. " : "• ") + item)),
                HelpTable t => Text(t.Rows.Prepend(t.Header).Select(r => string.Join("  |  ", r))),
                HelpNote n => new Border
                {
                    BorderBrush = ThemeBrushes.Get("Callout" + Kind(n.Kind)), BorderThickness = new Thickness(3, 0, 0, 0),
                    Padding = new Thickness(10, 4), Child = Text([n.Text])
                },
                HelpCode c => new Border
                {
                    Background = ThemeBrushes.Get(ThemeColorKeys.HelpCodeBackground), Padding = new Thickness(10, 6),
                    Child = new TextBlock { Text = c.Text, FontFamily = Mono }
                },
                HelpParagraph p => Text([p.Text]),
                _ => new Control()
            });
    }

    private static readonly FontFamily Mono = new("Consolas,Menlo,monospace");

    /// <summary>Lines of the manual's inline markup: bold, code and links, a line break between lines.</summary>
    private static TextBlock Text(IEnumerable<string> lines)
    {
        var text = new TextBlock { TextWrapping = TextWrapping.Wrap, Inlines = new InlineCollection() };
        foreach (var line in lines)
        {
            if (text.Inlines!.Count > 0) text.Inlines.Add(new LineBreak());
            foreach (var run in HelpCatalog.ParseInline(line))
                text.Inlines.Add(run.Kind switch
                {
                    HelpInlineKind.Bold => new Run(run.Text) { FontWeight = FontWeight.Bold },
                    HelpInlineKind.Code => new Run(run.Text) { FontFamily = Mono, Background = ThemeBrushes.Get(ThemeColorKeys.HelpInlineCodeBackground) },
                    HelpInlineKind.Link => Link(run.Text, run.Target!),
                    _ => new Run(run.Text)
                });
        }
        return text;
    }

    /// <summary>A "#id" target shows that topic; any other opens in the default application.</summary>
    private static InlineUIContainer Link(string text, string target)
    {
        var link = new Button
        {
            Content = new TextBlock { Text = text, Foreground = ThemeBrushes.TextLink, TextDecorations = TextDecorations.Underline },
            Background = ThemeBrushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(0),
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        link.Click += async (_, _) =>
        {
            if (target.StartsWith('#')) { ShowTopic(target[1..]); return; }
            try { await TopLevel.GetTopLevel(link)!.Launcher.LaunchUriAsync(new Uri(target)); }
            catch { /* opening a link is best-effort */ }
        };
        return new InlineUIContainer(link) { BaselineAlignment = BaselineAlignment.TextBottom };
    }

    private static string Kind(string kind) => kind switch
    {
        "TIP" => "Tip", "IMPORTANT" => "Important", "WARNING" => "Warning", "CAUTION" => "Caution", "NOTE" => "Note", _ => "Default"
    };
}
