using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Themes.Fluent;
using Nfc.Core.Licensing;
using Nfc.Core.Localization;
using Nfc.Core.Security;
using Nfc.Core.Theming;
using Nfc.Licensing;
using Nfc.Reader.Hid;
using Nfc.Reader.Pcsc;
using App.Avalonia.Themes;
using Avalonia.Platform;
using System.Text.Json.Serialization;
using Avalonia.Threading;
using System.Net.Http;

namespace App.Avalonia;

/// <summary>Application identity shown on About and License.</summary>
public static class AppInfo
{
    public const string Name = "NFC Tag Creator Studio";
    public const string Author = "Alex Example";
    public const string Email = "support@tagstudio.example";
    public const string Country = "Poland";
    public const string Website = "https://tagstudio.example";
    public static string Version { get; } = ReadVersion();

    /// <summary>The version read once from the assembly's informational version, without any
    /// "+build" suffix. Falls back to the assembly version when no informational version exists.</summary>
    private static string ReadVersion()
    {
        var asm = Assembly.GetEntryAssembly() ?? typeof(AppInfo).Assembly;
        var info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (info is null)
        {   // No explicit informational version: use the assembly version.
            info = asm.GetName().Version?.ToString() ?? "0.0.0";
        }
        var plus = info.IndexOf('+');
        return plus < 0 ? info : info[..plus];
    }
}

/// <summary>Wires the core licence service to the app shell.</summary>
public static class AppLicense
{
    /// <summary>Default online-revocation list, merged with the bundled denylist so a key can
    /// be voided without a new build.</summary>
    public const string DefaultRevocationListUrl = "https://revocations.tagstudio.example/";

    private static LicenseService? _service;
    private static OnlineRevocations? _online;
    public static LicenseService Service => _service ??= Create();

    /// <summary>Serial numbers revoked online.</summary>
    private static OnlineRevocations Online => _online ??= new OnlineRevocations(AppSettings.DataDirectory, TrustedLicenseKeys.Production);

    private static LicenseService Create() =>
        new(new LicenseStore(AppSettings.DataDirectory), CreateVerifier(),
            LicenseService.ParseMajor(AppInfo.Version));

    /// <summary>A verifier over the bundled denylist merged with whatever has been fetched online.</summary>
    private static LicenseVerifier CreateVerifier() =>
        new(TrustedLicenseKeys.Production,
            TrustedLicenseKeys.RevokedSerials.Union(Online.Serials));

    public static void Load() { try { Online.Load(); Service.Load(); } catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException) { } }

    // Starts at most once per launch; when the check fails the current cache keeps serving.
    private static int _checkStarted;

    public static void StartOnlineCheck()
    {
        if (Interlocked.Exchange(ref _checkStarted, 1) == 1) return;
        if (!Online.IsCheckDue) return;   // not due yet: reuse the cached list
        if (!Uri.TryCreate(AppSettings.Load().RevocationListUrl ?? DefaultRevocationListUrl, UriKind.Absolute, out var url)
            || url.Scheme is not ("https" or "http")) return;
        _ = Task.Run(async () =>
        {
            try
            {
                using var http = new HttpClient(RevocationServerTrust.CreateHandler());
                http.DefaultRequestHeaders.UserAgent.ParseAdd("NfcTagCreatorStudio/" + AppInfo.Version);
                var changed = await Online.RefreshAsync(http, url).ConfigureAwait(false);
                if (changed) Dispatcher.UIThread.Post(() => Service.UpdateVerifier(CreateVerifier()));
            }
            catch (Exception) { /* offline or the server is unreachable: keep the current list */ }
        });
    }
}

public sealed class AppSettings
{
    [JsonConverter(typeof(AppThemeJsonConverter))] public AppTheme Theme { get; set; }
    public string Language { get; set; } = Translator.SystemLanguage();
    public bool DefaultPasswordEnabled { get; set; } = false;
    /// <summary>The default tag password in protected form.</summary>
    public string? DefaultPasswordProtected { get; set; }
    /// <summary>Master switch for all sound cues.</summary>
    public bool SoundEnabled { get; set; }
    /// <summary>Reader-only feedback: the reader's own signal while it writes.</summary>
    public bool ReaderSignalEnabled { get; set; }
    [JsonIgnore] public Nfc.Core.Signals.SignalSettings Signals =>
        new(SoundEnabled, ReaderSignalEnabled);
    public int Retries { get; set; }
    /// <summary>Theme used while the OS is in dark mode.</summary>
    [JsonConverter(typeof(AppThemeJsonConverter))] public AppTheme SystemDarkTheme { get; set; } = AppTheme.Dark;
    public string? LastReader { get; set; }
    /// <summary>Most recently opened documents.</summary>
    public List<string> RecentFiles { get; set; } = [];
    /// <summary>Name of the file the recovery session belongs to.</summary>
    public string? AutosaveFile { get; set; }
    /// <summary>True while that file's session differs from the open file.</summary>
    public bool AutosaveDirty { get; set; }
    /// <summary>Whether tag edits are journaled for session recovery at all.</summary>
    public bool AutosaveEnabled { get; set; } = true;
    /// <summary>URL of an alternative online-revocation list - use instead of the default at <see cref="AppLicense.DefaultRevocationListUrl"/>.</summary>
    public string? RevocationListUrl { get; set; }
    /// <summary>Write a text log of app activity.</summary>
    public bool LogEnabled { get; set; }
    /// <summary>Folder for logs.</summary>
    public string? LogDirectory { get; set; }
    /// <summary>Master switch: use the built-in key dictionary for authentication fallback.</summary>
    public bool MifareKeyDictionaryEnabled { get; set; } = true;
    /// <summary>Optional key-dictionary file.</summary>
    public string? MifareKeyFile { get; set; }

    /// <summary>Per-user data directory (the same folder as settings.json).</summary>
    public static string DataDirectory => Directory;

    static string Directory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
        "NfcTagCreatorStudio");
    static string FilePath => Path.Combine(Directory, "settings.json");
    static string AutosavePath => Path.Combine(Directory, "autosave.json");

    public static void WriteAutosave(string json)
    {
        try { _ = System.IO.Directory.CreateDirectory(Directory); File.WriteAllText(AutosavePath, json); }
        catch { /* recovery is best-effort; never disturb the session */ }
    }

    public static string? ReadAutosave()
    {
        try { return File.Exists(AutosavePath) ? File.ReadAllText(AutosavePath) : null; }
        catch { return null; }
    }

    public static void DeleteAutosave()
    {
        try { File.Delete(AutosavePath); }
        catch { /* nothing to drop */ }
    }

    // The stored password is kept protected so the settings file never holds a plaintext secret.
    [JsonIgnore] public string DefaultPassword
    {
        get => Protector.Unprotect(DefaultPasswordProtected);
        set => DefaultPasswordProtected = string.IsNullOrEmpty(value) ? null : Protector.Protect(value);
    }

    static SecretProtector Protector => new(Directory);

    /// <summary>The password sent on auth: the stored one only when automatic
    /// password use is enabled, otherwise null.</summary>
    [JsonIgnore] public string? ActiveDefaultPassword => DefaultPasswordEnabled ? DefaultPassword : null;

    public static AppSettings Load()
    {
        try
        {
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new()
                : new();
        }
        catch { return new(); }
    }

    /// <summary>Applies <paramref name="change"/> to a freshly loaded copy and saves it.
    /// Used by subsystems that persist one preference slice (e.g. recently opened files)
    /// so a whole-file save can never clobber either side.</summary>
    public static void Update(Action<AppSettings> change)
    {
        var settings = Load();
        change(settings);
        Save(settings);
    }

    public static void Save(AppSettings settings)
    {
        try
        {
            System.IO.Directory.CreateDirectory(Directory);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    public static void ApplyTheme(AppTheme theme, AppTheme systemDark) => ThemeManager.Apply(theme, systemDark);
}

/// <summary>Modal yes/no prompt; optional third button runs an extra action and then closes.</summary>
public sealed class ConfirmDialog : Window
{
    public ConfirmDialog(string message, string? yesText = null, string? extraText = null, Func<Window, Task>? extraAction = null)
    {
        Title = Translator.T("dlg_title");
        Width = 440;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var yes = new Button { Content = yesText ?? Translator.T("dlg_yes"), Padding = new Thickness(18, 6) };
        var no = new Button { Content = Translator.T("dlg_cancel"), Padding = new Thickness(18, 6), IsDefault = true };
        yes.Click += (_, _) => Close(true);
        no.Click += (_, _) => Close(false);

        // [extra] ... [Yes] [No]
        var buttons = new DockPanel();
        if (extraText != null && extraAction != null)
        {
            var extra = new Button { Content = extraText, Padding = new Thickness(18, 6) };
            extra.Click += async (_, _) => { await extraAction(this); Close(false); };
            DockPanel.SetDock(extra, Dock.Left);
            buttons.Children.Add(extra);
        }
        var yesNo = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        yesNo.Children.Add(yes);
        yesNo.Children.Add(no);
        buttons.Children.Add(yesNo);

        Content = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 20,
            Children = { new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap }, buttons }
        };
    }
}
