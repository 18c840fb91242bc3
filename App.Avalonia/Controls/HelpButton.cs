using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Nfc.Core.Localization;

namespace App.Avalonia;

/// <summary>
/// A small round "?" button that opens the Help window on a given topic when
/// clicked. Use it to put contextual help on any editor, button, or panel.
/// Set <see cref="Topic"/> to one of the <c>HelpTopics</c> ids; the tooltip
/// follows the application language and refreshes when it changes.
/// </summary>
public sealed class HelpButton : Button, ILocalizable
{
    public static readonly StyledProperty<string?> TopicProperty =
        AvaloniaProperty.Register<HelpButton, string?>(nameof(Topic));

    /// <summary>The topic (page) this button opens — one of the <c>HelpTopics</c> ids.</summary>
    public string? Topic
    {
        get => GetValue(TopicProperty);
        set => SetValue(TopicProperty, value);
    }

    // Reuse the plain Button control template so the theme styling applies.
    protected override Type StyleKeyOverride => typeof(Button);

    public HelpButton()
    {
        Content = "?";
        Width = 20;
        Height = 20;
        // Zeroing the minimums keeps any minimum size the Button theme sets from growing the
        // button past 20x20.
        MinWidth = 0;
        MinHeight = 0;
        Padding = new Thickness(0);
        // A radius of half the 20-pixel size makes the button a circle.
        CornerRadius = new CornerRadius(10);
        FontSize = 11;
        FontWeight = FontWeight.Bold;
        HorizontalContentAlignment = HorizontalAlignment.Center;
        VerticalContentAlignment = VerticalAlignment.Center;
        VerticalAlignment = VerticalAlignment.Center;
        // Not focusable, so clicking it leaves keyboard focus in the editor or panel it sits
        // beside.
        Focusable = false;
        Cursor = new Cursor(StandardCursorType.Help);
        // The tooltip is filled in now, so it has text before any language change arrives.
        RefreshLocalization();
        Translator.Subscribe(this);
    }

    public HelpButton(string topic) : this() => Topic = topic;

    /// <summary>
    /// Sets the dock edge of a control inside a <see cref="DockPanel"/> and returns
    /// the control — handy for placing a help button on a header row.
    /// </summary>
    public static T Docked<T>(T control, Dock dock = Dock.Right) where T : Control
    {
        DockPanel.SetDock(control, dock);
        return control;
    }

    public void RefreshLocalization() => ToolTip.SetTip(this, Translator.T("help_tip"));

    protected override void OnClick()
    {
        // Click handlers and any command run before the Help window opens.
        base.OnClick();
        HelpWindow.ShowTopic(Topic);
    }
}
