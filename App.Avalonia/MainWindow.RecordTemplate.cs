/*
 * Builds in code the visual tree shown for each record item in a list: a rounded card holding a
 * header row, the item's field rows and its error text. Text, rows and error state bind to the
 * item's own DataContext. The duplicate, move and remove buttons bind to commands on the
 * DataContext of the ItemsControl hosting the card, and pass the item itself as the parameter. The
 * drag handle's pointer press goes to OnDragHandlePressed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Nfc.Core.Records;
using static Nfc.Core.Localization.Translator;

namespace App.Avalonia;

public partial class MainWindow : Window
{
    private Control BuildRecordItemTemplate()
    {
        var root = new Border
        {
            CornerRadius = new CornerRadius(6),
            Margin = new Thickness(0, 0, 0, ItemGap),
        };
        root.Classes.Add("item");

        var body = new StackPanel { Spacing = 6 };
        root.Child = body;

        // A DockPanel stretches its last child over the remaining space, so the title must be
        // added after the left handle and right buttons to take the middle.
        var header = new DockPanel();
        body.Children.Add(header);

        var dragHandle = new Border
        {
            Background = Brushes.Transparent,
            Padding = new Thickness(2, 0, 8, 0),
            Cursor = new Cursor(StandardCursorType.SizeNorthSouth),
        };
        header.Children.Add(dragHandle);
        DockPanel.SetDock(dragHandle, Dock.Left);
        dragHandle.Classes.Add("drag");
        ToolTip.SetTip(dragHandle, T("ui_tip_drag"));
        // Bubble routing lets presses on the glyph TextBlock inside the handle reach this handler
        // too.
        dragHandle.AddHandler(PointerPressedEvent, OnDragHandlePressed, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        dragHandle.Child = new TextBlock
        {
            Text = "⠿",
            FontSize = 16,
            VerticalAlignment = VerticalAlignment.Center,
            Opacity = 0.6,
        };

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        header.Children.Add(actions);
        DockPanel.SetDock(actions, Dock.Right);
        actions.Children.Add(CreateItemActionButton("⧉", "ui_tip_duplicate", "DuplicateItemCommand"));
        actions.Children.Add(CreateItemActionButton("▲", "ui_tip_up", "MoveUpCommand"));
        actions.Children.Add(CreateItemActionButton("▼", "ui_tip_down", "MoveDownCommand"));
        actions.Children.Add(CreateItemActionButton("✕", "ui_tip_remove", "RemoveItemCommand"));

        var title = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        header.Children.Add(title);
        var nameRun = new Run { FontWeight = FontWeight.Bold };
        nameRun.Bind(Run.TextProperty, new Binding("DisplayName"));
        title.Inlines!.Add(nameRun);
        title.Inlines.Add(" ");
        title.Inlines.Add(new Run { Text = "  –  " });
        title.Inlines.Add(" ");
        var summaryRun = new Run();
        summaryRun.Bind(Run.TextProperty, new Binding("Summary"));
        title.Inlines.Add(summaryRun);

        var fields = new ItemsControl();
        body.Children.Add(fields);
        fields.Bind(ItemsControl.ItemsSourceProperty, new Binding("Rows"));
        // Both arguments are ignored; every FieldRow gets a freshly built row that binds against
        // that row as its DataContext.
        fields.ItemTemplate = new FuncDataTemplate<FieldRow>((_, _) => Templates.BuildFieldRow());

        var error = new TextBlock();
        body.Children.Add(error);
        error.Bind(TextBlock.TextProperty, new Binding("ErrorText"));
        // A resource observable, unlike a one-time lookup, lets the alert colour follow resource
        // changes.
        error.Bind(TextBlock.ForegroundProperty, error.GetResourceObservable("NtcsTextAlert"));
        error.TextWrapping = TextWrapping.Wrap;
        error.Bind(Visual.IsVisibleProperty, new Binding("HasErrors"));

        return root;
    }

    private Button CreateItemActionButton(string glyph, string tipKey, string commandName)
    {
        var button = new Button { Content = glyph };
        button.Classes.Add("icon");
        ToolTip.SetTip(button, T(tipKey));
        // The buttons sit in the header, outside the inner fields list, so the nearest
        // ItemsControl ancestor is the list hosting this card, whose DataContext supplies the
        // named command.
        button.Bind(Button.CommandProperty, new Binding("DataContext." + commandName)
            { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) } });
        // A pathless Binding yields the button's own DataContext, the record item, so the command
        // knows which item to act on.
        button.Bind(Button.CommandParameterProperty, new Binding());
        return button;
    }
}
