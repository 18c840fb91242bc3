/*
 * Keeps a hex text box of MIFARE Classic access bytes and four condition drop-downs in step with
 * each other. Editing the hex parses and decodes it through MifareAccess.Decode, then selects the
 * matching condition in each drop-down. Picking a condition encodes the four selections plus the
 * remembered fourth byte back into hex. The shared _updating flag stops each programmatic update
 * from firing the opposite handler, and both paths end in Describe, which fills the status and
 * detail text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using App.Avalonia.ViewModels;
using Nfc.Core.Help;
using Nfc.Core.Localization;
using Nfc.Tags;

namespace App.Avalonia;

/// <summary>
/// Interactive MIFARE Classic access bits tool. The user picks access
/// conditions per block group through valid-condition drop-downs (so an
/// inconsistent value can never be produced) or types the access bytes, and
/// gets the decoded conditions and the bytes to copy.
/// </summary>
public sealed class AccessBitsDialog : Window
{
    private readonly TextBox _hex = new()
    {
        Width = 160,
        FontFamily = new FontFamily("Consolas,Menlo,monospace"),
        UseFloatingWatermark = false,
        VerticalAlignment = VerticalAlignment.Center,
    };
    /// <summary>
    /// One drop-down per block group, with index 3 being the trailer; each SelectedIndex is the
    /// condition number 0–7 passed to MifareAccess.Encode.
    /// </summary>
    private readonly ComboBox[] _conditions = new ComboBox[4];
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeight.SemiBold };
    private readonly TextBlock _details = new() { TextWrapping = TextWrapping.Wrap, FontFamily = new FontFamily("Consolas,Menlo,monospace"), FontSize = 12 };
    /// <summary>
    /// Built once in the constructor and reused by Describe, so the detail lines match the
    /// drop-down labels.
    /// </summary>
    private readonly string[] _labels = new string[4];
    /// <summary>
    /// When null, decoding falls back to sector 1.
    /// </summary>
    private readonly int? _sector;
    /// <summary>
    /// Fourth access byte, taken from the last parse that succeeded; it is appended when only three
    /// bytes are typed and passed to Encode when conditions change.
    /// </summary>
    private byte _gpb = 0x69;
    /// <summary>
    /// Set while one handler writes to the other control, so the resulting change event returns
    /// early instead of echoing back.
    /// </summary>
    private bool _updating;

    public AccessBitsDialog(int? sector = null, byte[]? accessBytes = null)
    {
        _sector = sector;
        Title = Translator.T("mfa_title") + (sector.HasValue ? " – " + Translator.T("mfa_sector", sector.Value) : "");
        Width = 900;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // With a sector, each label shows that group's block numbers, or a single block when first
        // equals last; without one it shows a generic group name.
        for (var g = 0; g < 4; g++)
        {
            if (g == 3)
                _labels[g] = sector.HasValue ? Translator.T("mfs_trailer", MifareAccess.GroupBlocks(sector.Value, 3).First) : Translator.T("mfa_trailer");
            else if (sector.HasValue)
            {
                var (first, last) = MifareAccess.GroupBlocks(sector.Value, g);
                _labels[g] = first == last ? Translator.T("mfs_block", first) : Translator.T("mfs_blocks", first, last);
            }
            else
                _labels[g] = Translator.T("mfa_group", g);
        }

        ToolTip.SetTip(_hex, Translator.T("mfa_hex_tip"));
        _hex.TextChanged += (_, _) => OnHexChanged();
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto") };
        for (var g = 0; g < 4; g++)
        {
            var row = g;
            // Option c describes condition c, so a list index maps straight to a condition code;
            // ToList runs the query immediately, so the captured g is still the current group.
            var options = Enumerable.Range(0, 8).Select(c => g == 3 ? MainViewModel.DescribeTrailer(MifareAccess.Trailer(c)) : MainViewModel.DescribeData(MifareAccess.Data(c))).ToList();
            var combo = new ComboBox { ItemsSource = options, HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(0, 0, 0, 6) };
            combo.SelectionChanged += (_, _) => OnConditionChanged();
            _conditions[row] = combo;
            var label = new TextBlock { Text = _labels[row], VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 6) };
            Grid.SetRow(label, row);
            Grid.SetRow(combo, row);
            Grid.SetColumn(combo, 1);
            grid.Children.Add(label);
            grid.Children.Add(combo);
        }

        var copy = new Button { Content = Translator.T("mfa_copy"), Padding = new Thickness(18, 6) };
        copy.Click += async (_, _) =>
        {
            // Nothing is copied when the clipboard is unavailable or the text does not parse; the
            // copied form has no separators.
            if (Clipboard is { } clipboard && Parse(_hex.Text) is { } bytes)
            {
                await clipboard.SetTextAsync(Convert.ToHexString(bytes));
                _status.Text = Translator.T("mfa_copied", Convert.ToHexString(bytes));
            }
        };
        var close = new Button { Content = Translator.T("mfa_close"), Padding = new Thickness(18, 6), IsDefault = true, IsCancel = true };
        close.Click += (_, _) => Close();

        Content = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 12,
            Children =
            {
                new DockPanel
                {
                    Children =
                    {
                        HelpButton.Docked(new HelpButton(HelpTopics.InspectorMifare), Dock.Right),
                        new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            Spacing = 10,
                            Children =
                            {
                                new TextBlock { Text = Translator.T("mfa_hex"), VerticalAlignment = VerticalAlignment.Center },
                                _hex,
                            },
                        },
                    },
                },
                grid,
                _status,
                _details,
                new TextBlock { Text = Translator.T("mfa_note"), TextWrapping = TextWrapping.Wrap, Opacity = 0.7 },
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { copy, close } },
            },
        };
        // Only a 3- or 4-byte argument is used, otherwise the default bytes; the explicit
        // OnHexChanged call makes the initial decode run whether or not assigning Text raised
        // TextChanged.
        _hex.Text = Format(accessBytes is { Length: 3 or 4 } ? accessBytes : [0xFF, 0x07, 0x80, 0x69]);
        OnHexChanged();
    }

    private static string Format(byte[] bytes) => string.Join(' ', bytes.Select(b => b.ToString("X2")));

    private byte[]? Parse(string text)
    {
        // Spaces, colons and dashes are removed, so "FF:07:80" becomes "FF0780".
        var hex = new string((text ?? "").Where(c => !char.IsWhiteSpace(c) && c is not (':' or '-')).ToArray());
        // Only 6 or 8 hex digits are accepted; anything else yields null.
        if (hex.Length is not (6 or 8) || !hex.All(Uri.IsHexDigit))
            return null;
        var bytes = Convert.FromHexString(hex);
        // The result is always four bytes: "FF 07 80" with _gpb 0x69 gives FF 07 80 69.
        return bytes.Length is 4 ? bytes : [.. bytes, _gpb];
    }

    private void OnHexChanged()
    {
        if (_updating)
            return;
        if (Parse(_hex.Text) is not { } bytes)
        {
            ShowStatus(Translator.T("mfa_bad_hex"), error: true);
            _details.Text = "";
            return;
        }
        // The fourth byte is remembered even when the bytes decode as invalid.
        _gpb = bytes[3];
        var access = MifareAccess.Decode(_sector ?? 1, bytes);
        // Conditions is null for inconsistent bytes, and the drop-downs then keep their previous
        // selection.
        if (access.Conditions is { } cond)
        {
            // Without the flag, each SelectedIndex change would run OnConditionChanged and rewrite
            // the text the user is typing.
            _updating = true;
            for (var g = 0; g < 4; g++)
                _conditions[g].SelectedIndex = cond[g];
            _updating = false;
        }
        Describe(access);
    }

    private void OnConditionChanged()
    {
        // Waits until all four drop-downs have a selection, since an unselected one has index -1.
        if (_updating || _conditions.Any(c => c.SelectedIndex < 0))
            return;
        var selection = _conditions.Select(c => c.SelectedIndex).ToArray();
        var bytes = MifareAccess.Encode(selection[0], selection[1], selection[2], selection[3], _gpb);
        // Suppresses OnHexChanged, which would otherwise reparse the text just written.
        _updating = true;
        _hex.Text = Format(bytes);
        _updating = false;
        // Decoding the freshly encoded bytes produces the same display as a typed value.
        Describe(MifareAccess.Decode(_sector ?? 1, bytes));
    }

    private void Describe(SectorAccess access)
    {
        if (!access.Valid)
        {
            ShowStatus(Translator.T("mfa_invalid"), error: true);
            _details.Text = "";
            return;
        }
        var trailer = access.Trailer;
        var lines = new List<string>();
        ShowStatus(Translator.T("mfa_valid", Convert.ToHexString(access.Bytes), access.Gpb.ToString("X2")), error: false);
        // Groups 0–2 are data blocks; the trailer is described separately and then checked for the
        // two warning cases.
        for (var g = 0; g < 3; g++)
            lines.Add($"{_labels[g]}: {MainViewModel.DescribeData(access.Data(g))}");
        lines.Add($"{_labels[3]}: {MainViewModel.DescribeTrailer(trailer)}");
        if (trailer.KeyBReadable)
            lines.Add("⚠ " + Translator.T("mfs_keyb_readable"));
        if (trailer.Frozen)
            lines.Add("⚠ " + Translator.T("mfs_frozen"));
        _details.Text = string.Join(Environment.NewLine, lines);
    }

    private void ShowStatus(string text, bool error)
    {
        _status.Text = text;
        // ClearValue drops the local error brush so the theme's normal foreground applies again.
        if (error)
            _status.Foreground = Themes.ThemeBrushes.TextError;
        else
            _status.ClearValue(TextBlock.ForegroundProperty);
    }
}
