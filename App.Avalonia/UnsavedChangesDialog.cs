/*
 * Builds a modal window asking whether to save changes to a named file. Each of its three buttons
 * closes the window with its own UnsavedChoice, which the caller receives as the dialog result.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Nfc.Core.Localization;

namespace App.Avalonia;

/// <summary>
/// Unsaved-changes dialog (Save / Don't Save / Cancel). Shown via
/// <see cref="Window.ShowDialog{TResult}(Window)"/> so the answer comes back
/// as an <see cref="UnsavedChoice"/>.
/// </summary>
public sealed class UnsavedChangesDialog : Window
{
    public UnsavedChangesDialog(string fileName)
    {
        Title = Translator.T("dlg_title");
        Width = 460;
        // Width is fixed at 460 while height follows the content, so a long file name wraps in the
        // text block instead of widening the window.
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // IsDefault lets Enter activate Save, and IsCancel on the Cancel button lets Escape
        // activate Cancel.
        var save = new Button { Content = Translator.T("dlg_save"), Padding = new Thickness(18, 6), IsDefault = true };
        save.Classes.Add("accent");
        var discard = new Button { Content = Translator.T("dlg_dont_save"), Padding = new Thickness(18, 6) };
        var cancel = new Button { Content = Translator.T("dlg_cancel"), Padding = new Thickness(18, 6), IsCancel = true };
        // Each handler closes with a distinct result, which ShowDialog hands back to the caller.
        save.Click += (_, _) => Close(UnsavedChoice.Save);
        discard.Click += (_, _) => Close(UnsavedChoice.Discard);
        cancel.Click += (_, _) => Close(UnsavedChoice.Cancel);

        Content = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 20,
            Children =
            {
                new TextBlock { Text = Translator.T("dlg_unsaved", fileName), TextWrapping = TextWrapping.Wrap },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 8,
                    Children = { save, discard, cancel },
                },
            },
        };
    }
}

/// <summary>The answer of <see cref="UnsavedChangesDialog"/>; closing the dialog gives the default, Cancel.</summary>
public enum UnsavedChoice { Cancel, Save, Discard }
