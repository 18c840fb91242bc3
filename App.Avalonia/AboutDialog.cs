using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Nfc.Core.Licensing;
using Nfc.Core.Localization;
using Nfc.Licensing;

namespace App.Avalonia;

/// <summary>Okno "O programie" / "About" — wersja, opis i autor.</summary>
public sealed class AboutDialog : Window
{
    private readonly StackPanel _license;

    public AboutDialog()
    {
        _license = new StackPanel { Spacing = 4 };
        Title = Translator.T("ui_about");
        Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://NfcTagCreatorStudio/Assets/app.ico")));
        Width = 460;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var ok = new Button
        {
            Content = Translator.T("about_close"), Padding = new Thickness(18, 6),
            HorizontalAlignment = HorizontalAlignment.Right, IsDefault = true, IsCancel = true,
        };
        ok.Click += (_, _) => Close();

        BuildLicense();

        Content = new StackPanel
        {
            Margin = new Thickness(24), Spacing = 6,
            Children =
            {
                new Image
                {
                    Source = new Bitmap(AssetLoader.Open(new Uri("avares://NfcTagCreatorStudio/Assets/logo.png"))),
                    Height = 80, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 8)
                },
                new TextBlock { Text = AppInfo.Name, FontSize = 22, FontWeight = FontWeight.Bold },
                new TextBlock { Text = Translator.T("about_version", AppInfo.Version), Opacity = 0.7 },
                new TextBlock
                {
                    Text = Translator.T("about_description"), TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 8, 0, 12)
                },
                new Border
                {
                    BorderBrush = Themes.ThemeBrushes.BorderSubtle, BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(6), Padding = new Thickness(12, 10),
                    Margin = new Thickness(0, 0, 0, 12), Child = _license
                },
                new TextBlock { Text = "Jan Nowicki", FontWeight = FontWeight.SemiBold },
                Link("support@nfc-tools.example", "mailto:support@nfc-tools.example"),
                new TextBlock { Text = "Poland" },
                Link("https://nfc-tools.example", "https://nfc-tools.example"),
                new Border { Margin = new Thickness(0, 14, 0, 0), Child = ok },
            },
        };
    }

    /// <summary>Sekcja licencji: rodzaj, ważność, „Wprowadź licencję" / „Zmień licencję".</summary>
    private void BuildLicense()
    {
        var svc = AppLicense.Service;
        _license.Children.Clear();
        _license.Children.Add(new TextBlock { Text = Translator.T("lic_title"), FontWeight = FontWeight.SemiBold });

        var current = svc.License;
        if (current is not null)
        {
            _license.Children.Add(new TextBlock
            {
                Text = Translator.T("about_lic_for", current.Name), TextWrapping = TextWrapping.Wrap,
            });
            _license.Children.Add(new TextBlock { Text = LicenseTexts.Type(current.Type) });
            _license.Children.Add(new TextBlock
            {
                Text = LicenseTexts.Features(current.Features), FontSize = 12,
                TextWrapping = TextWrapping.Wrap
            });
            _license.Children.Add(new TextBlock
            {
                Text = Translator.T("about_lic_details", current.Serial, current.MaxMajor,
                    current.Issued.ToString("yyyy-MM-dd")),
                Opacity = 0.7, FontSize = 12, TextWrapping = TextWrapping.Wrap
            });
        }
        else
        {
            _license.Children.Add(new TextBlock
            {
                Text = LicenseTexts.Demo, Foreground = Themes.ThemeBrushes.TextWarning, TextWrapping = TextWrapping.Wrap
            });
            // Nieczytelna lub nieważna licencja to nie ciche demo:
            // trzeba powiedzieć dlaczego.
            var why = svc.StoredLicenseUnreadable
                ? Translator.T("about_lic_unreadable")
                : svc.Current is { } check
                    ? Translator.T("about_lic_invalid", LicenseTexts.Status(check, svc.AppMajor))
                    : null;
            if (why is not null)
            {
                _license.Children.Add(new TextBlock
                {
                    Text = why, Foreground = Themes.ThemeBrushes.TextAlert, FontSize = 12,
                    TextWrapping = TextWrapping.Wrap
                });
            }
        }

        var enter = new Button { Content = svc.IsLicensed ? Translator.T("about_lic_change") : Translator.T("about_lic_enter") };
        if (!svc.IsLicensed) enter.Classes.Add("accent");   // sama wartość w demo — wyróżnij
        enter.Click += async (_, _) =>
        {
            var changed = await new LicenseDialog().ShowDialog<bool>(this);
            if (changed) BuildLicense();
        };
        // "Kup licencję" tylko w demo — zalicencjonowany użytkownik
        // kupowałby dokładnie to, co ma.
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 6, 0, 0) };
        actions.Children.Add(enter);
        if (!svc.IsLicensed)
        {
            var buy = new Button { Content = Translator.T("lic_buy") };
            buy.Click += async (_, _) => await Shop.OpenAsync(this);
            actions.Children.Add(buy);
        }
        _license.Children.Add(actions);
    }

    /// <summary>Link w stylu hiperłącza, otwiera adres w domyślnej aplikacji.</summary>
    private Button Link(string text, string uri)
    {
        var link = new Button
        {
            Content = new TextBlock
            {
                Text = text,
                Foreground = Themes.ThemeBrushes.TextLink,
                TextDecorations = TextDecorations.Underline
            },
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            Cursor = new Cursor(StandardCursorType.Hand),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        link.Click += async (_, _) =>
        {
            try { await TopLevel.GetTopLevel(this)!.Launcher.LaunchUriAsync(new Uri(uri)); }
            catch { /* otwieranie linku jest best-effort */ }
        };
        return link;
    }
}
