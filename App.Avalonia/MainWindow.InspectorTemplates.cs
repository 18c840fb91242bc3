/*
 * Builds inspector templates in code rather than markup: a wrapping text view bound to the item
 * itself, a sector-access banner and a four-column memory row, each binding child controls to item
 * properties by name. The banner is an instance method because its Edit button is wired to the
 * window's click handler, while the other two are static. SetLocalized applies translation keys:
 * it binds when the key resolves to a binding and sets a fixed value otherwise.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using System;

namespace App.Avalonia;

public partial class MainWindow : Window
{
    /// <summary>
    /// Comma-separated family list, so each platform can fall back to a monospace font it has.
    /// </summary>
    private const string MonospaceFonts = "Consolas,Menlo,monospace";

    // The Sector Access ToolTip and Edit button bind straight to the translation slots
    // ui_insp_sector_edit_tip and ui_insp_sector_edit, so they follow every language swap.

    // Plain wrapping text bound to the item itself.
    private static Control BuildWrappingTextTemplate()
    {
        var text = new TextBlock { TextWrapping = TextWrapping.Wrap };
        // A Binding with no path targets the data context itself, so the item is shown as its
        // text.
        text.Bind(TextBlock.TextProperty, new Binding());
        return text;
    }

    // Sector access banner: Edit button docked right, three lines of details beside it.
    private Control BuildSectorAccessBanner()
    {
        var border = new Border { Padding = new Thickness(8, 4, 8, 4) };
        // The background comes from each item, so banners can be coloured per item.
        border.Bind(Border.BackgroundProperty, new Binding("Background"));

        var dock = new DockPanel();
        border.Child = dock;

        var editButton = new Button
        {
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(8, 0, 0, 0)
        };
        DockPanel.SetDock(editButton, Dock.Right);
        SetLocalized(editButton, ContentControl.ContentProperty, "ui_insp_sector_edit");
        editButton.Click += OnEditAccessBitsClick;
        SetLocalized(editButton, ToolTip.TipProperty, "ui_insp_sector_edit_tip");
        dock.Children.Add(editButton);

        var details = new StackPanel();
        // Added after the docked button, so DockPanel's default last-child fill gives the details
        // all the remaining width.
        dock.Children.Add(details);

        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontFamily = new FontFamily(MonospaceFonts),
            TextWrapping = TextWrapping.Wrap
        };
        title.Bind(TextBlock.TextProperty, new Binding("Header"));
        details.Children.Add(title);

        var keys = new TextBlock
        {
            FontFamily = new FontFamily(MonospaceFonts),
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.85
        };
        keys.Bind(TextBlock.TextProperty, new Binding("Keys"));
        details.Children.Add(keys);

        var description = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 0)
        };
        description.Bind(TextBlock.TextProperty, new Binding("Details"));
        details.Children.Add(description);

        return border;
    }

    // One memory row: four columns, the last one wrapping.
    private static Control BuildMemoryRowTemplate()
    {
        var border = new Border { Padding = new Thickness(12, 2, 12, 2) };
        border.Bind(Border.BackgroundProperty, new Binding("Background"));

        // Address, hex and ASCII get fixed widths of 110, 430 and 170, and the star column takes
        // what is left, so only the kind text needs to wrap.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("110,430,170,*") };
        border.Child = grid;

        var address = new TextBlock();
        Grid.SetColumn(address, 0);
        address.Bind(TextBlock.TextProperty, new Binding("Address"));
        grid.Children.Add(address);

        var hex = new TextBlock();
        Grid.SetColumn(hex, 1);
        hex.Bind(TextBlock.TextProperty, new Binding("Hex"));
        grid.Children.Add(hex);

        var ascii = new TextBlock();
        Grid.SetColumn(ascii, 2);
        ascii.Bind(TextBlock.TextProperty, new Binding("Ascii"));
        grid.Children.Add(ascii);

        var kind = new TextBlock { TextWrapping = TextWrapping.Wrap };
        Grid.SetColumn(kind, 3);
        kind.Bind(TextBlock.TextProperty, new Binding("KindLabel"));
        grid.Children.Add(kind);

        return border;
    }

    private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        // No service provider is passed. An IBinding result keeps the property following the key,
        // while any other value is set once.
        object value = new TExtension(key).ProvideValue(null!);
        if (value is IBinding binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }
}
