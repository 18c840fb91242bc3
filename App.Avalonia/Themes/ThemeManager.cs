using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using Nfc.Core.Localization;
using Nfc.Core.Theming;

namespace App.Avalonia.Themes;

/// <summary>
/// Puts ThemeCatalog's palette into the application resources ("Ntcs" + colour key) and into
/// the shared <see cref="ThemeBrushes"/>; with <see cref="AppTheme.System"/> it follows the OS dark mode.
/// </summary>
public static class ThemeManager
{
    private static AppTheme _theme, _systemDark;
    private static bool _following;
    private static CustomFluentResources? _custom;

    public static void Apply(AppTheme theme, AppTheme systemDark)
    {
        if (Application.Current is not { } app) return;
        (_theme, _systemDark) = (theme, systemDark);
        var platform = app.PlatformSettings;
        if (!_following && platform != null)
        {
            _following = true;
            platform.ColorValuesChanged += (_, _) => Dispatcher.UIThread.Post(() => Apply(_theme, _systemDark));
        }
        bool osDark = platform?.GetColorValues().ThemeVariant == PlatformThemeVariant.Dark;
        var palette = ThemeCatalog.Palette(ThemeCatalog.Resolve(theme, systemDark, osDark));
        app.RequestedThemeVariant = palette.IsDark ? ThemeVariant.Dark : ThemeVariant.Light;
        foreach (var (key, value) in palette.Colors)
        {
            var brush = (SolidColorBrush)ThemeBrushes.Get(key);
            brush.Color = Color.Parse(value);
            app.Resources["Ntcs" + key] = brush;
        }
        // a custom dark theme is the dark palette of a Fluent theme of its own, whose colours the window looks
        // up first (Fluent makes its brushes from the palette once); Light and Dark get Fluent's own back
        if (_custom != null) app.Resources.MergedDictionaries.Remove(_custom);
        _custom = null;
        if (palette.FluentColors.Count == 0) return;
        var dark = new ColorPaletteResources();
        foreach (var (key, value) in palette.FluentColors)   // SystemAltHighColor → AltHigh, SystemRegionColor → RegionColor
            (Slot(key[6..^5]) ?? Slot(key[6..]))?.SetValue(dark, Color.Parse(value));
        _custom = new CustomFluentResources(new FluentTheme { Palettes = { [ThemeVariant.Dark] = dark } });
        app.Resources.MergedDictionaries.Add(_custom);
    }

    private static PropertyInfo? Slot(string name) => typeof(ColorPaletteResources).GetProperty(name);
}

/// <summary>The colours and brushes, not the control themes, of a Fluent theme that is not applied itself.</summary>
internal sealed class CustomFluentResources(FluentTheme fluent) : ResourceProvider
{
    public override bool HasResources => true;

    public override bool TryGetResource(object key, ThemeVariant? theme, out object? value)
    {
        value = null;
        return key is string && fluent.TryGetResource(key, theme, out value);
    }

    // its accent brushes look their colour up through the application
    protected override void OnAddOwner(IResourceHost owner)
    {
        ((IResourceProvider)fluent).AddOwner(owner);
        base.OnAddOwner(owner);
    }

    protected override void OnRemoveOwner(IResourceHost owner)
    {
        ((IResourceProvider)fluent).RemoveOwner(owner);
        base.OnRemoveOwner(owner);
    }
}

/// <summary>The palette's brushes for code-built views; <see cref="ThemeManager"/> recolours them in place.</summary>
public static class ThemeBrushes
{
    private static readonly Dictionary<string, IBrush> Brushes = ThemeCatalog.Palette(AppTheme.Light).Colors
        .ToDictionary(kv => kv.Key, kv => (IBrush)new SolidColorBrush(Color.Parse(kv.Value)));

    public static IBrush Get(string key) => Brushes[key];
    public static IBrush TextAlert => Get(ThemeColorKeys.TextAlert);
    public static IBrush TextError => Get(ThemeColorKeys.TextError);
    public static IBrush TextSuccess => Get(ThemeColorKeys.TextSuccess);
    public static IBrush TextMuted => Get(ThemeColorKeys.TextMuted);
    public static IBrush TextLink => Get(ThemeColorKeys.TextLink);
    public static IBrush TextWarning => Get(ThemeColorKeys.TextWarning);
    public static IBrush BorderSubtle => Get(ThemeColorKeys.BorderSubtle);
    public static IBrush Transparent => global::Avalonia.Media.Brushes.Transparent;
}

/// <summary>Theme picker item: the theme's background and accent as a swatch, then its name.</summary>
public static class ThemeSwatch
{
    public static IDataTemplate Template { get; } = new FuncDataTemplate<AppTheme>((theme, _) =>
    {
        var surface = ThemeCatalog.Palette(theme).Surface;
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children =
            {
                new Border
                {
                    Width = 16, Height = 16, CornerRadius = new CornerRadius(3), BorderThickness = new Thickness(2),
                    Background = SolidColorBrush.Parse(surface.Background), BorderBrush = SolidColorBrush.Parse(surface.Accent)
                },
                new TextBlock { Text = Translator.T(ThemeCatalog.TranslationKey(theme)), VerticalAlignment = VerticalAlignment.Center }
            }
        };
    });
}
