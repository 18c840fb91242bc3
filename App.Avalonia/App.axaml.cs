using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Nfc.Core.Localization;

namespace App.Avalonia;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    /// <summary>Language, licence and theme from the settings, then the main window.</summary>
    public override void OnFrameworkInitializationCompleted()
    {
        var settings = AppSettings.Load();
        Translator.Instance.Language = settings.Language;
        AppLicense.Load();
        AppLicense.StartOnlineCheck();
        AppSettings.ApplyTheme(settings.Theme, settings.SystemDarkTheme);
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = new MainWindow();
        base.OnFrameworkInitializationCompleted();
    }
}
