using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using System;

namespace App.Avalonia;

public partial class MainWindow : Window
{
    private const string MonospaceFonts = "Consolas,Menlo,monospace";

    // The Sector Access ToolTip and Edit button bind straight to the translation slots
    // ui_insp_sector_edit_tip and ui_insp_sector_edit, so they follow every language swap.

    // Plain wrapping text bound to the item itself.
    private static Control BuildWrappingTextTemplate()
    {
        var text = new TextBlock { TextWrapping = TextWrapping.Wrap };
        text.Bind(TextBlock.TextProperty, new Binding());
        return text;
    }

    // Sector access banner: Edit button docked right, three lines of details beside it.
    private Control BuildSectorAccessBanner(IServiceProvider serviceProvider)
    {
        var border = new Border { Padding = new Thickness(8, 4, 8, 4) };
        border.Bind(Border.BackgroundProperty, new Binding("Background"));

        var dock = new DockPanel();
        border.Child = dock;

        var editButton = new Button
        {
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(8, 0, 0, 0)
        };
        DockPanel.SetDock(editButton, Dock.Right);
        SetLocalized(editButton, ContentControl.ContentProperty, "ui_insp_sector_edit", serviceProvider);
        editButton.Click += OnEditAccessBitsClick;
        SetLocalized(editButton, ToolTip.TipProperty, "ui_insp_sector_edit_tip", serviceProvider);
        dock.Children.Add(editButton);

        var details = new StackPanel();
        dock.Children.Add(details);

        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontFamily = new FontFamily(MonospaceFonts),
            TextWrapping = TextWrapping.Wrap
        };
        title.Bind(TextBlock.TextProperty, new Binding("Header"));
        details.Children.Add(title);

        var detail = new TextBlock
        {
            FontFamily = new FontFamily(MonospaceFonts),
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.85
        };
        detail.Bind(TextBlock.TextProperty, new Binding("Keys"));
        details.Children.Add(detail);

        var hint = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 0)
        };
        hint.Bind(TextBlock.TextProperty, new Binding("Details"));
        details.Children.Add(hint);

        return border;
    }

    // One sector row: four columns, the last one wrapping.
    private static Control BuildSectorRowTemplate()
    {
        var border = new Border { Padding = new Thickness(12, 2, 12, 2) };
        border.Bind(Border.BackgroundProperty, new Binding("Background"));

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("110,430,170,*") };
        border.Child = grid;

        var label = new TextBlock();
        Grid.SetColumn(label, 0);
        label.Bind(TextBlock.TextProperty, new Binding("Address"));
        grid.Children.Add(label);

        var value = new TextBlock();
        Grid.SetColumn(value, 1);
        value.Bind(TextBlock.TextProperty, new Binding("Hex"));
        grid.Children.Add(value);

        var access = new TextBlock();
        Grid.SetColumn(access, 2);
        access.Bind(TextBlock.TextProperty, new Binding("Ascii"));
        grid.Children.Add(access);

        var description = new TextBlock { TextWrapping = TextWrapping.Wrap };
        Grid.SetColumn(description, 3);
        description.Bind(TextBlock.TextProperty, new Binding("KindLabel"));
        grid.Children.Add(description);

        return border;
    }

    private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key, IServiceProvider serviceProvider)
    {
        object value = new TExtension(key).ProvideValue(serviceProvider);
        if (value is IBinding binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }
}
