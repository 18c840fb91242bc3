/*
 * A modal window lets the user type or load a name and key pair, checks it live against
 * AppLicense.Service, and then activates it, removes the stored license, or closes. The
 * constructor builds the whole layout in code and wires both text boxes to Validate. Validate is
 * the one routine that sets the verdict text and colour and enables Save. Save and RemoveAsync
 * close with true only after their service call returns; caught file or crypto errors keep the
 * window open with the message on the status line. LicenseTexts turns check results, license types
 * and feature sets into localized strings.
 */
namespace App.Avalonia;

using global::Avalonia;
using global::Avalonia.Controls;
using global::Avalonia.Interactivity;
using global::Avalonia.Layout;
using global::Avalonia.Media;
using global::Avalonia.Platform.Storage;
using global::App.Avalonia.Themes;
using Nfc.Core.Help;
using Nfc.Core.Localization;
using Nfc.Licensing;

/// <summary>Enter name + key to activate a license, or remove the one installed.</summary>
public sealed class LicenseDialog : Window
{
    private readonly TextBox _name;
    private readonly TextBox _key;
    /// <summary>
    /// Shared by Validate, Save, RemoveAsync and LoadFileAsync, so whichever writes last wins. An
    /// error shown by Save is replaced by the check verdict as soon as either text box changes.
    /// </summary>
    private readonly TextBlock _status;
    private readonly Button _save;

    /// <summary>
    /// Expression-bodied, so each brush is read from ThemeBrushes at every use rather than cached
    /// in the dialog.
    /// </summary>
    private static IBrush Ok => ThemeBrushes.TextSuccess;
    private static IBrush Bad => ThemeBrushes.TextError;
    private static IBrush Neutral => ThemeBrushes.TextMuted;

    public LicenseDialog()
    {
        var svc = AppLicense.Service;

        Title = Translator.T("lic_title");
        Icon = new WindowIcon(global::Avalonia.Platform.AssetLoader.Open(new Uri("avares://NfcTagCreatorStudio/Assets/app.ico")));
        Width = 560;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // Prefilled with the installed license's name when one exists, or empty otherwise; the key
        // box always starts empty.
        _name = new TextBox { Watermark = Translator.T("lic_name"), UseFloatingWatermark = true, Text = svc.Current?.Info?.Name ?? "" };
        _key = new TextBox
        {
            Watermark = Translator.T("lic_key_hint"),
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Height = 96,
            FontFamily = new FontFamily("Consolas,Menlo,monospace"),
            FontSize = 13
        };
        _status = new TextBlock { TextWrapping = TextWrapping.Wrap, MinHeight = 20 };

        var loadFile = new Button { Content = Translator.T("lic_load_file") };
        loadFile.Click += async (_, _) => await LoadFileAsync();

        var licenseRow = new DockPanel();
        licenseRow.Children.Add(loadFile);
        // The buy link and the no-license note are added only when unlicensed. Only in that case
        // is loadFile docked left. Otherwise it is the panel's sole child.
        if (!svc.IsLicensed)
        {
            var buy = new Button
            {
                Content = new TextBlock { Text = Translator.T("lic_buy"), Foreground = ThemeBrushes.TextLink, TextDecorations = TextDecorations.Underline },
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(4, 0, 0, 0),
                Cursor = new global::Avalonia.Input.Cursor(global::Avalonia.Input.StandardCursorType.Hand),
                VerticalAlignment = VerticalAlignment.Center
            };
            buy.Click += async (_, _) => await Shop.OpenAsync(this);

            var right = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
            right.Children.Add(new TextBlock { Text = Translator.T("lic_no_license"), Opacity = 0.8, VerticalAlignment = VerticalAlignment.Center });
            right.Children.Add(buy);
            DockPanel.SetDock(loadFile, Dock.Left);
            licenseRow.Children.Add(right);
        }

        _save = new Button { Content = Translator.T("lic_save"), Padding = new Thickness(18, 6), IsDefault = true };
        _save.Classes.Add("accent");
        _save.Click += (_, _) => Save();

        var cancel = new Button { Content = Translator.T("dlg_cancel"), Padding = new Thickness(18, 6), IsCancel = true };
        cancel.Click += (_, _) => Close(false);

        var remove = new Button
        {
            Content = Translator.T("lic_remove"),
            Padding = new Thickness(18, 6),
            IsVisible = svc.Current != null || svc.StoredLicenseUnreadable
        };
        remove.Click += async (_, _) => await RemoveAsync();

        // Every edit to either box re-runs the check, keeping the status line and Save in step
        // with the text.
        _name.TextChanged += (_, _) => Validate();
        _key.TextChanged += (_, _) => Validate();

        var buttons = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        DockPanel.SetDock(remove, Dock.Left);
        buttons.Children.Add(remove);
        buttons.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8,
            Children = { _save, cancel }
        });

        HelpWindow.AttachF1(this, () => HelpTopics.License);
        Content = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 10,
            Children =
            {
                new DockPanel { Children = { HelpButton.Docked(new HelpButton(HelpTopics.License), Dock.Right), new TextBlock { Text = Translator.T("lic_title"), FontSize = 16, FontWeight = FontWeight.SemiBold } } },
                _name,
                new TextBlock { Text = Translator.T("lic_key"), Opacity = 0.8 },
                _key,
                licenseRow,
                _status,
                buttons
            }
        };

        // Runs once before the window shows so the status and Save state match the prefilled name
        // and empty key.
        Validate();
        // A null or empty name gives false here, so focus goes to the name box; a prefilled name
        // sends focus to the key box.
        Opened += (_, _) => (_name.Text?.Length > 0 ? _key : _name).Focus();
    }

    /// <summary>Checks the typed pair and shows the verdict as the user types.</summary>
    private LicenseCheck Validate()
    {
        var svc = AppLicense.Service;
        var check = svc.Check(_name.Text, _key.Text);
        _status.Text = LicenseTexts.Status(check, svc.AppMajor);
        // Missing, meaning nothing entered yet, gets the muted colour rather than the error
        // colour; every status other than Valid and Missing is shown as an error.
        _status.Foreground = check.Status switch
        {
            LicenseStatus.Valid => Ok,
            LicenseStatus.Missing => Neutral,
            _ => Bad
        };
        _save.IsEnabled = check.IsValid;
        return check;
    }

    private void Save()
    {
        // Checks again at click time, so Activate is only called with a pair that passed Check
        // just now.
        if (Validate().IsValid == false)
        {
            return;
        }
        try
        {
            // Close(true) runs only if Activate returns without throwing; other exception types
            // are not caught here and propagate.
            AppLicense.Service.Activate(_name.Text, _key.Text);
            Close(true);
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        {
            // stay open – the status line explains the failure
            _status.Text = Translator.T("lic_save_failed", ex.Message);
            _status.Foreground = Bad;
        }
    }

    private async Task RemoveAsync()
    {
        // Anything but a true result from the confirm dialog leaves the license and the window
        // untouched.
        var confirmed = await new ConfirmDialog(Translator.T("lic_remove_confirm"), Translator.T("lic_remove_yes")).ShowDialog<bool>(this);
        if (confirmed == false)
        {
            return;
        }
        try
        {
            // Only IO and access errors are caught here, unlike Save, which also catches
            // cryptographic errors.
            AppLicense.Service.Remove();
            Close(true);
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            _status.Text = Translator.T("lic_save_failed", ex.Message);
            _status.Foreground = Bad;
        }
    }

    private async Task LoadFileAsync()
    {
        try
        {
            // Only one file can be chosen; an empty result list means the picker was dismissed.
            var picked = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = Translator.T("lic_load_file"),
                AllowMultiple = false,
                FileTypeFilter = [new FilePickerFileType(Translator.T("lic_file_type")) { Patterns = ["*.lic", "*.txt"] }]
            });
            if (picked.Count == 0)
            {
                return;
            }
            await using var stream = await picked[0].OpenReadAsync();
            using var reader = new StreamReader(stream);
            // On a parse failure the name and key boxes keep their previous contents and only the
            // status line changes.
            if (LicenseFile.TryParse(await reader.ReadToEndAsync(), out var name, out var key) == false)
            {
                _status.Text = Translator.T("lic_file_invalid", picked[0].Name);
                _status.Foreground = Bad;
                return;
            }
            // Setting both boxes fires TextChanged, so Validate re-checks the loaded pair without
            // an explicit call.
            _name.Text = name;
            _key.Text = key;
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            // The exception message fills the slot that otherwise holds the file name.
            _status.Text = Translator.T("lic_file_invalid", ex.Message);
            _status.Foreground = Bad;
        }
    }
}

public static class LicenseTexts
{
    /// <summary>
    /// Valid and VersionTooNew dereference check.Info, so both expect it to be set for those
    /// statuses. For example, VersionTooNew with MaxMajor 2 and appMajor 3 formats lic_st_version
    /// with 2 and 3. Any unlisted status falls back to the enum name.
    /// </summary>
    public static string Status(LicenseCheck check, int appMajor) => check.Status switch
    {
        LicenseStatus.Valid => Translator.T("lic_st_valid", Type(check.Info!.Type), check.Info.MaxMajor),
        LicenseStatus.Missing => Translator.T("lic_st_missing"),
        LicenseStatus.Malformed => Translator.T("lic_st_malformed"),
        LicenseStatus.UnsupportedFormat => Translator.T("lic_st_format"),
        LicenseStatus.WrongProduct => Translator.T("lic_st_product"),
        LicenseStatus.InvalidSignature => Translator.T("lic_st_signature"),
        LicenseStatus.VersionTooNew => Translator.T("lic_st_version", check.Info!.MaxMajor, appMajor),
        LicenseStatus.Revoked => Translator.T("lic_st_revoked"),
        _ => check.Status.ToString()
    };

    /// <summary>
    /// Any type not matched here, including new enum values, is shown with the unspecified label.
    /// </summary>
    public static string Type(LicenseType type) => type switch
    {
        LicenseType.Personal => Translator.T("lic_type_personal"),
        LicenseType.PersonalPro => Translator.T("lic_type_personal_pro"),
        LicenseType.Business => Translator.T("lic_type_business"),
        _ => Translator.T("lic_type_unspecified")
    };

    /// <summary>
    /// When IsAll reports the full set, one all-features label is shown. Otherwise Base is always
    /// listed first, then each feature from Included, each named by Feature and joined with commas.
    /// For example, if Included yields AdvancedFeatures, the list is the base label followed by the
    /// advanced label.
    /// </summary>
    public static string Features(LicenseFeature features) => LicenseEditions.IsAll(features)
        ? Translator.T("lic_features", Translator.T("lic_feat_all"))
        : Translator.T("lic_features", string.Join(", ", new[] { LicenseFeature.Base }.Concat(LicenseEditions.Included(features)).Select(Feature)));

    /// <summary>
    /// Features without a translation key are shown as their code from LicenseEditions.FeatureCode.
    /// </summary>
    public static string Feature(LicenseFeature feature) => feature switch
    {
        LicenseFeature.Base => Translator.T("lic_feat_base"),
        LicenseFeature.AdvancedFeatures => Translator.T("lic_feat_advanced"),
        LicenseFeature.NewTagTechnologies => Translator.T("lic_feat_newtags"),
        _ => LicenseEditions.FeatureCode(feature)
    };

    /// <summary>
    /// Expression-bodied, so the text is looked up on every read, always formatted with the fixed
    /// argument 80.
    /// </summary>
    public static string Demo => Translator.T("about_lic_demo", 80);
}
