using App.Avalonia.Themes;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

using Nfc.Core.Help;
using Nfc.Core.Localization;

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
    private readonly StackPanel _page = new() { Spacing = 8, Margin = new Thickness(20) };

    private HelpWindow()
    {
        Title = Translator.T("help_title");
        Width = 960;
        Height = 680;
        _topics = new ListBox
        {
            Width = 260,
            ItemsSource = _catalog.Topics.ToList(),
            ItemTemplate = new FuncDataTemplate<HelpTopic>((t, _) => new TextBlock
            {
                Text = t?.Title, FontWeight = t?.IsSectionIntro == true ? FontWeight.SemiBold : FontWeight.Normal,
                Margin = new Thickness(t?.IsSectionIntro == true ? 0 : 12, 0, 0, 0)
            })
        };
        _topics.SelectionChanged += (_, _) => ShowPage(_topics.SelectedItem as HelpTopic);
        DockPanel.SetDock(_topics, Dock.Left);
        Content = new DockPanel { Children = { _topics, new ScrollViewer { Content = _page } } };
        Closed += (_, _) => _open = null;
    }

    public static void ShowTopic(string? topic)
    {
        _open ??= new HelpWindow();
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

    private void ShowPage(HelpTopic? topic)
    {
        _page.Children.Clear();
        if (topic is null) return;
        _page.Children.Add(new TextBlock { Text = topic.Title, FontSize = 20, FontWeight = FontWeight.Bold });
        foreach (var block in topic.Blocks)
            _page.Children.Add(block switch
            {
                HelpHeading h => new TextBlock { Text = h.Text, FontSize = 16, FontWeight = FontWeight.SemiBold },
                HelpList l => Text(string.Join("\n", l.Items.Select((item, i) => (l.Ordered ? $"{i + 1}. " : "• ") + Plain(item)))),
                HelpTable t => Text(string.Join("\n", t.Rows.Prepend(t.Header).Select(r => string.Join("  |  ", r.Select(Plain))))),
                HelpNote n => new Border
                {
                    BorderBrush = ThemeBrushes.Get("Callout" + Kind(n.Kind)), BorderThickness = new Thickness(3, 0, 0, 0),
                    Padding = new Thickness(10, 4), Child = Text(Plain(n.Text))
                },
                HelpCode c => new Border
                {
                    Background = ThemeBrushes.Get("HelpCodeBackground"), Padding = new Thickness(10, 6),
                    Child = new TextBlock { Text = c.Text, FontFamily = new FontFamily("Consolas,Menlo,monospace") }
                },
                HelpParagraph p => Text(Plain(p.Text)),
                _ => new Control()
            });
    }

    private static TextBlock Text(string text) => new() { Text = text, TextWrapping = TextWrapping.Wrap };

    private static string Plain(string text) => string.Concat(HelpCatalog.ParseInline(text).Select(r => r.Text));

    private static string Kind(string kind) => kind switch
    {
        "TIP" => "Tip", "IMPORTANT" => "Important", "WARNING" => "Warning", "CAUTION" => "Caution", "NOTE" => "Note", _ => "Default"
    };
}
