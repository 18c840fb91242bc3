/*
 * Builds the item templates for preview lists in code instead of markup. Each static template
 * wraps a builder that makes a new control tree every time it is called. All shown data reaches
 * the controls through bindings against the item set as the control's DataContext. The fit chip,
 * the platform support block with its two rows, and the warning and note lines each read their own
 * property names from the item.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;

namespace App.Avalonia;

public partial class MainWindow : Window
{
    /// <summary>
    /// The lambda ignores both its item and scope arguments, so a template shared across windows
    /// still yields separate controls, filled later by binding.
    /// </summary>
    private static readonly IDataTemplate FitChipTemplate =
        new FuncDataTemplate<object>((_, _) => BuildFitChip());

    private static readonly IDataTemplate PlatformSupportTemplate =
        new FuncDataTemplate<object>((_, _) => BuildPlatformSupport());

    private static readonly IDataTemplate WarningLineTemplate =
        new FuncDataTemplate<object>((_, _) => BuildWarningLine());

    private static readonly IDataTemplate NoteLineTemplate =
        new FuncDataTemplate<object>((_, _) => BuildNoteLine());

    private static Control BuildFitChip()
    {
        var chip = new Border();
        chip.Classes.Add("chip");
        // The "fits" class is present only while Fits is true, so styles can mark a fitting chip
        // differently.
        chip.BindClass("fits", new Binding("Fits"), null);
        chip.Bind(ToolTip.TipProperty, new Binding("CapacityText"));

        var label = new TextBlock();
        chip.Child = label;
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        return chip;
    }

    private static Control BuildPlatformSupport()
    {
        var panel = new StackPanel
        {
            Spacing = 1,
            Margin = new Thickness(0, 0, 0, 6)
        };

        var title = new TextBlock();
        panel.Children.Add(title);
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.FontWeight = FontWeight.SemiBold;
        title.TextTrimming = TextTrimming.CharacterEllipsis;

        panel.Children.Add(BuildPlatformRow("Android", "AndroidMark", "AndroidBrush", "AndroidNote"));
        panel.Children.Add(BuildPlatformRow("iPhone", "IphoneMark", "IphoneBrush", "IphoneNote"));
        return panel;
    }

    /// <summary>
    /// Column 0 holds the platform name at a fixed width of 58, column 1 holds a 14-wide mark, and
    /// column 2 takes the rest for a wrapping note. The three paths name item properties, such as
    /// "AndroidMark".
    /// </summary>
    private static Grid BuildPlatformRow(string platform, string markPath, string brushPath, string notePath)
    {
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*")
        };

        var name = new TextBlock
        {
            Text = platform,
            Width = 58,
            Opacity = 0.7,
            FontSize = 12
        };
        row.Children.Add(name);

        var mark = new TextBlock();
        row.Children.Add(mark);
        Grid.SetColumn(mark, 1);
        mark.Bind(TextBlock.TextProperty, new Binding(markPath));
        mark.Bind(TextBlock.ForegroundProperty, new Binding(brushPath));
        mark.FontWeight = FontWeight.Bold;
        mark.Width = 14;

        var note = new TextBlock();
        row.Children.Add(note);
        Grid.SetColumn(note, 2);
        note.Bind(TextBlock.TextProperty, new Binding(notePath));
        note.TextWrapping = TextWrapping.Wrap;
        note.FontSize = 12;

        return row;
    }

    private static Control BuildWarningLine()
    {
        var line = new TextBlock();
        // An empty Binding targets the DataContext itself, so the item, such as a string, becomes
        // the text.
        line.Bind(TextBlock.TextProperty, new Binding());
        // The resource is looked up from the control's place in the tree and updates when it
        // changes, so the colour can follow a theme switch.
        line.Bind(TextBlock.ForegroundProperty, line.GetResourceObservable("NtcsTextWarning"));
        line.TextWrapping = TextWrapping.Wrap;
        line.FontSize = 12;
        line.Margin = new Thickness(0, 0, 0, 4);
        return line;
    }

    private static Control BuildNoteLine()
    {
        var line = new TextBlock();
        line.Bind(TextBlock.TextProperty, new Binding());
        line.TextWrapping = TextWrapping.Wrap;
        return line;
    }
}
