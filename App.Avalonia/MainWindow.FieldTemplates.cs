/*
 * Builds, in code, the controls that show groups of fields bound to view models by property name.
 * BuildFieldRow stacks a header above an ItemsControl over the group's Fields, whose items are
 * arranged by BuildFieldRowPanel and drawn by BuildFieldEditor for each FieldModel.
 * BuildFieldEditor holds both a text editor and a choice editor and shows one, chosen by IsChoice.
 * BuildTagFitPanel returns a plain wrap panel.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Nfc.Core.Records;
using System;

namespace App.Avalonia;

public partial class MainWindow : Window
{
    private static class Templates
    {
        public static Control BuildFieldRow()
        {
            var groupPanel = new StackPanel
            {
                Spacing = 4.0,
                Margin = new Thickness(0.0, 2.0, 0.0, 2.0)
            };

            var header = new TextBlock();
            header.Classes.Add("h");
            header.Bind(TextBlock.TextProperty, new Binding("Header"));
            // Groups whose HasHeader is false hide the header, so it takes no space in the stack.
            header.Bind(Visual.IsVisibleProperty, new Binding("HasHeader"));
            groupPanel.Children.Add(header);

            var fieldList = new ItemsControl
            {
                ItemsPanel = new FuncTemplate<Panel?>(() => BuildFieldRowPanel()),
                ItemTemplate = new FuncDataTemplate<FieldModel>((_, _) => BuildFieldEditor())
            };
            fieldList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Fields"));
            groupPanel.Children.Add(fieldList);

            return groupPanel;
        }

        public static Panel BuildFieldRowPanel()
        {
            // With only Rows set, the grid puts every field of a group in one row, each with an
            // equal share of the width; three fields get a third each.
            return new UniformGrid { Rows = 1 };
        }

        public static Control BuildFieldEditor()
        {
            // A plain Panel overlays its children, so the text box and choice panel occupy the
            // same spot; the paired IsChoice bindings keep exactly one visible.
            var fieldPanel = new Panel
            {
                Margin = new Thickness(0.0, 0.0, 6.0, 0.0)
            };

            var textBox = new TextBox();
            textBox.Bind(TextBox.TextProperty, new Binding("Value"));
            textBox.Bind(TextBox.WatermarkProperty, new Binding("Placeholder"));
            textBox.Bind(TextBox.AcceptsReturnProperty, new Binding("IsMultiLine"));
            textBox.Bind(Layoutable.MinHeightProperty, new Binding("MinHeight"));
            textBox.TextWrapping = TextWrapping.Wrap;
            // The leading "!" negates IsChoice, making this the opposite of the choice panel's
            // visibility.
            textBox.Bind(Visual.IsVisibleProperty, new Binding("!IsChoice"));
            textBox.IsUndoEnabled = false;
            fieldPanel.Children.Add(textBox);

            var choicePanel = new StackPanel
            {
                Spacing = 2.0
            };
            choicePanel.Bind(Visual.IsVisibleProperty, new Binding("IsChoice"));
            fieldPanel.Children.Add(choicePanel);

            var label = new TextBlock();
            label.Bind(TextBlock.TextProperty, new Binding("Label"));
            label.FontSize = 11.0;
            label.Opacity = 0.7;
            choicePanel.Children.Add(label);

            var comboBox = new ComboBox();
            comboBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("Choices"));
            // Selecting an entry writes back to SelectedChoice, so the field model holds the
            // current pick.
            comboBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedChoice"));
            comboBox.HorizontalAlignment = HorizontalAlignment.Stretch;
            choicePanel.Children.Add(comboBox);

            return fieldPanel;
        }

        public static Panel BuildTagFitPanel()
        {
            return new WrapPanel();
        }
    }
}
