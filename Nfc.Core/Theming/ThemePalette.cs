/*
 * Defines the fixed theme palettes and the color arithmetic behind them. ThemeCatalog builds one
 * ThemePalette per concrete theme, once, during type initialization. Each palette pairs a surface
 * with the light or dark semantic color table and applies any per-theme overrides; custom dark
 * themes also get WinUI system color resources, derived from the surface through ThemeColor
 * parsing, alpha changes and mixing. Resolve turns a selection, System included, into a concrete
 * theme, and Palette returns the prebuilt palette, falling back to Light. ThemeColor holds ARGB
 * bytes and also provides compositing, luminance and contrast ratio.
 */
namespace Nfc.Core.Theming;

/// <summary>
/// Powierzchnia motywu: tło, trzy poziomy powierzchni, kolor tekstu i akcent.
/// </summary>
public sealed record ThemeSurface(
    string Background,
    string Surface1,
    string Surface2,
    string Surface3,
    string Foreground,
    string Accent);

/// <summary>
/// Paleta semantyczna jednego motywu: powierzchnia, kolory semantyczne
/// oraz wyprowadzone zasoby kolorów systemowych WinUI.
/// </summary>
public sealed class ThemePalette
{
    /// <summary>
    /// Internal, so palettes only come from ThemeCatalog.Build; the dictionaries are kept as passed
    /// in.
    /// </summary>
    internal ThemePalette(AppTheme theme, ThemeSurface surface, IReadOnlyDictionary<string, string> colors,
        IReadOnlyDictionary<string, string> fluent)
    {
        Theme = theme;
        Surface = surface;
        Colors = colors;
        FluentColors = fluent;
    }

    public AppTheme Theme { get; }

    public bool IsDark => ThemeCatalog.IsDark(Theme);

    public ThemeSurface Surface { get; }

    public IReadOnlyDictionary<string, string> Colors { get; }

    /// <summary>Zasoby kolorów systemowych WinUI; puste dla motywów, które nie są własne.</summary>
    public IReadOnlyDictionary<string, string> FluentColors { get; }

    /// <summary>
    /// Throws KeyNotFoundException for a key missing from Colors, and FormatException if the stored
    /// string is not #RRGGBB or #AARRGGBB.
    /// </summary>
    public ThemeColor Color(string key) => ThemeColor.Parse(Colors[key]);
}

/// <summary>
/// Katalog stałych motywów oraz ich palet semantycznych.
/// </summary>
public static class ThemeCatalog
{
    /// <summary>
    /// Holds every enum value, System included, unlike Concrete.
    /// </summary>
    public static IReadOnlyList<AppTheme> Selectable { get; } = Enum.GetValues<AppTheme>();

    /// <summary>Wszystkie stałe motywy ciemne.</summary>
    public static IReadOnlyList<AppTheme> DarkThemes { get; } =
        [AppTheme.Dark, AppTheme.Graphite, AppTheme.Midnight, AppTheme.Nord, AppTheme.Black];

    /// <summary>Wszystkie stałe motywy; świadomie bez System.</summary>
    public static IReadOnlyList<AppTheme> Concrete { get; } = [AppTheme.Light, .. DarkThemes];

    /// <summary>
    /// Semantic colors for Light. DarkColors below is shared by every dark theme, so both tables
    /// need the same keys for Color lookups to work in any theme.
    /// </summary>
    private static readonly Dictionary<string, string> LightColors = new()
    {
        ["TextSuccess"] = "#22A355",
        ["TextWarning"] = "#E08A00",
        ["TextError"] = "#DC3545",
        ["TextAlert"] = "#FF4500",
        ["TextCritical"] = "#FF0000",
        ["TextOk"] = "#008000",
        ["TextSkip"] = "#FF8C00",
        ["TextLink"] = "#4169E1",
        ["TextMuted"] = "#808080",
        ["ApduData"] = "#22C55E",
        ["ApduError"] = "#EF4444",
        ["ApduConnect"] = "#3B82F6",
        ["ApduRaw"] = "#A855F7",
        ["ApduEscape"] = "#F59E0B",
        ["ApduMuted"] = "#888888",
        ["ApduErrorBackground"] = "#22EF4444",
        ["ApduConnectBackground"] = "#183B82F6",
        ["BorderSubtle"] = "#80888888",
        ["FillSubtle"] = "#18888888",
        ["Divider"] = "#808080",
        ["ChipFitsBorder"] = "#B028A745",
        ["ChipFitsBackground"] = "#2828A745",
        ["CounterOk"] = "#7022C55E",
        ["CounterSkip"] = "#70F59E0B",
        ["CounterFail"] = "#70EF4444",
        ["DragBorder"] = "#3B82F6",
        ["DragBackground"] = "#183B82F6",
        ["DemoBackground"] = "#30E08A00",
        ["MemUid"] = "#336C757D",
        ["MemLock"] = "#33DC3545",
        ["MemCapabilityContainer"] = "#33FD7E14",
        ["MemUser"] = "#2228A745",
        ["MemConfig"] = "#330D6EFD",
        ["MemPassword"] = "#336F42C1",
        ["MemMad"] = "#33FFC107",
        ["MemUnreadable"] = "#22888888",
        ["RowWarning"] = "#22FD7E14",
        ["RowError"] = "#22DC3545",
        ["HelpCodeBackground"] = "#20808080",
        ["HelpInlineCodeBackground"] = "#28808080",
        ["HelpTableLine"] = "#60808080",
        ["HelpTableHeader"] = "#18808080",
        ["CalloutTip"] = "#22C55E",
        ["CalloutImportant"] = "#8B5CF6",
        ["CalloutWarning"] = "#F59E0B",
        ["CalloutCaution"] = "#EF4444",
        ["CalloutNote"] = "#3B82F6",
        ["CalloutDefault"] = "#808080",
    };

    private static readonly Dictionary<string, string> DarkColors = new()
    {
        ["TextSuccess"] = "#4ADE80",
        ["TextWarning"] = "#F5A524",
        ["TextError"] = "#FA8080",
        ["TextAlert"] = "#FF8A65",
        ["TextCritical"] = "#FF7B7B",
        ["TextOk"] = "#4ADE80",
        ["TextSkip"] = "#FFA94D",
        ["TextLink"] = "#6CB6FF",
        ["TextMuted"] = "#A3A3A3",
        ["ApduData"] = "#4ADE80",
        ["ApduError"] = "#FA8080",
        ["ApduConnect"] = "#6CB6FF",
        ["ApduRaw"] = "#C99BFF",
        ["ApduEscape"] = "#F5A524",
        ["ApduMuted"] = "#A3A3A3",
        ["ApduErrorBackground"] = "#33FA8080",
        ["ApduConnectBackground"] = "#266CB6FF",
        ["BorderSubtle"] = "#80888888",
        ["FillSubtle"] = "#22888888",
        ["Divider"] = "#707070",
        ["ChipFitsBorder"] = "#B04ADE80",
        ["ChipFitsBackground"] = "#264ADE80",
        ["CounterOk"] = "#7022C55E",
        ["CounterSkip"] = "#70F59E0B",
        ["CounterFail"] = "#70EF4444",
        ["DragBorder"] = "#6CB6FF",
        ["DragBackground"] = "#266CB6FF",
        ["DemoBackground"] = "#30F5A524",
        ["MemUid"] = "#558A949E",
        ["MemLock"] = "#55F87171",
        ["MemCapabilityContainer"] = "#55FD7E14",
        ["MemUser"] = "#3D4ADE80",
        ["MemConfig"] = "#556CB6FF",
        ["MemPassword"] = "#559F7AEA",
        ["MemMad"] = "#4DFFC107",
        ["MemUnreadable"] = "#33888888",
        ["RowWarning"] = "#33FD7E14",
        ["RowError"] = "#33F87171",
        ["HelpCodeBackground"] = "#28A0A0A0",
        ["HelpInlineCodeBackground"] = "#33A0A0A0",
        ["HelpTableLine"] = "#60A0A0A0",
        ["HelpTableHeader"] = "#20A0A0A0",
        ["CalloutTip"] = "#4ADE80",
        ["CalloutImportant"] = "#A78BFA",
        ["CalloutWarning"] = "#F5A524",
        ["CalloutCaution"] = "#FA8080",
        ["CalloutNote"] = "#6CB6FF",
        ["CalloutDefault"] = "#A3A3A3",
    };

    /// <summary>
    /// Every theme in Concrete needs an entry here, because Build indexes this directly and a
    /// missing one would throw during type initialization.
    /// </summary>
    private static readonly Dictionary<AppTheme, ThemeSurface> Surfaces = new()
    {
        [AppTheme.Light] = new("#FFFFFF", "#F2F2F2", "#E6E6E6", "#CCCCCC",
            Accent: "#0078D4", Foreground: "#000000"),
        [AppTheme.Dark] = new("#000000", "#171717", "#1F1F1F", "#2B2B2B",
            Accent: "#0078D4", Foreground: "#FFFFFF"),
        [AppTheme.Graphite] = new("#2B2B2B", "#323232", "#393939", "#444444",
            Accent: "#4F7CAC", Foreground: "#E6E3DE"),
        [AppTheme.Midnight] = new("#0F172A", "#162036", "#1E293B", "#273449",
            Accent: "#2563EB", Foreground: "#E2E8F0"),
        [AppTheme.Nord] = new("#2E3440", "#343A46", "#3B4252", "#434C5E",
            Accent: "#5E81AC", Foreground: "#ECEFF4"),
        [AppTheme.Black] = new("#000000", "#050505", "#0D0D0D", "#1A1A1A",
            Accent: "#1A73E8", Foreground: "#FFFFFF"),
    };

    /// <summary>
    /// Per-theme replacements applied on top of DarkColors; Black gets a darker divider and a
    /// fainter subtle fill.
    /// </summary>
    private static readonly Dictionary<AppTheme, Dictionary<string, string>> DarkOverrides = new()
    {
        [AppTheme.Black] = new()
        {
            ["Divider"] = "#5A5A5A",
            ["FillSubtle"] = "#1C888888",
        },
    };

    /// <summary>
    /// Static initializers run in textual order, so this must stay below Concrete, the color
    /// tables, Surfaces and DarkOverrides, all of which Build reads; placed above them, Build would
    /// find them null.
    /// </summary>
    private static readonly Dictionary<AppTheme, ThemePalette> Palettes = Concrete.ToDictionary(t => t, Build);

    public static bool IsDark(AppTheme theme) => DarkThemes.Contains(theme);

    /// <summary>
    /// True for Graphite, Midnight, Nord and Black, the only themes for which Build derives
    /// FluentColors.
    /// </summary>
    public static bool IsCustom(AppTheme theme) => IsDark(theme) && theme != AppTheme.Dark;

    /// <summary>
    /// Maps any non-dark value, Light and System included, to Dark, so a stored system-dark
    /// preference always yields a dark theme.
    /// </summary>
    public static AppTheme NormalizeSystemDark(AppTheme theme) => IsDark(theme) ? theme : AppTheme.Dark;

    /// <summary>
    /// Example: System with systemIsDark true and systemDark Light resolves to Dark; System with
    /// systemIsDark false resolves to Light; a cast value outside Concrete also falls back to
    /// Light.
    /// </summary>
    public static AppTheme Resolve(AppTheme selected, AppTheme systemDark, bool systemIsDark) => selected switch
    {
        AppTheme.System when systemIsDark => NormalizeSystemDark(systemDark),
        AppTheme.System => AppTheme.Light,
        _ when Concrete.Contains(selected) => selected,
        _ => AppTheme.Light,
    };

    /// <summary>Klucz lokalizacji nazwy motywu.</summary>
    public static string TranslationKey(AppTheme theme)
        => "set_theme_" + theme.ToString().ToLowerInvariant();

    /// <summary>
    /// System and undefined values have no prebuilt palette and get the Light one.
    /// </summary>
    public static ThemePalette Palette(AppTheme theme)
        => Palettes.TryGetValue(theme, out var palette) ? palette : Palettes[AppTheme.Light];

    private static ThemePalette Build(AppTheme theme)
    {
        var surface = Surfaces[theme];
        // Copied so the overrides below never change the table that other themes share.
        var colors = new Dictionary<string, string>(IsDark(theme) ? DarkColors : LightColors);
        if (DarkOverrides.TryGetValue(theme, out var overrides))
        {
            foreach (var (key, value) in overrides)
            {
                colors[key] = value;
            }
        }

        // Light and Dark get an empty dictionary; SystemErrorTextColor takes the theme's TextError
        // after any overrides have been applied.
        var fluent = IsCustom(theme)
            ? FluentColors(surface, colors["TextError"])
            : new Dictionary<string, string>();
        return new ThemePalette(theme, surface, colors, fluent);
    }

    /// <summary>
    /// Wyprowadza zasoby kolorów systemowych WinUI z powierzchni motywu;
    /// SystemAccentColor pochodzi z akcentu powierzchni.
    /// </summary>
    public static Dictionary<string, string> FluentColors(ThemeSurface s, string errorText)
    {
        // Formats as eight uppercase hex digits, alpha first.
        static string H(ThemeColor i) => i.ToString();

        var bg = ThemeColor.Parse(s.Background); var fg = ThemeColor.Parse(s.Foreground); var ac = ThemeColor.Parse(s.Accent);
        // Opaque white and black, the targets for the accent tints and shades and the values for
        // the chrome white and black entries.
        var w = new ThemeColor(255, 255, 255, 255); var k = new ThemeColor(255, 0, 0, 0);
        // Alpha levels 51, 102, 153 and 204 are 20, 40, 60 and 80 percent, and mixes keep the
        // first color's alpha. Example for Graphite, SystemChromeAltLowColor red: 230 + (43 − 230)
        // × 0.05 = 220.65, rounded to 221. Surface1 to Surface3 are inserted as the original
        // strings rather than reformatted.
        return new Dictionary<string, string>
        {
            ["SystemAltHighColor"] = H(bg), ["SystemAltLowColor"] = H(bg.WithAlpha(51)),
            ["SystemAltMediumColor"] = H(bg.WithAlpha(153)), ["SystemAltMediumHighColor"] = H(bg.WithAlpha(204)),
            ["SystemAltMediumLowColor"] = H(bg.WithAlpha(102)), ["SystemBaseHighColor"] = H(fg),
            ["SystemBaseLowColor"] = H(fg.WithAlpha(51)), ["SystemBaseMediumColor"] = H(fg.WithAlpha(153)),
            ["SystemBaseMediumHighColor"] = H(fg.WithAlpha(204)), ["SystemBaseMediumLowColor"] = H(fg.WithAlpha(102)),
            ["SystemChromeAltLowColor"] = H(fg.MixWith(bg, 0.05)), ["SystemChromeBlackHighColor"] = H(k),
            ["SystemChromeBlackLowColor"] = H(k.WithAlpha(51)), ["SystemChromeBlackMediumColor"] = H(k.WithAlpha(204)),
            ["SystemChromeBlackMediumLowColor"] = H(k.WithAlpha(102)), ["SystemChromeDisabledHighColor"] = s.Surface3,
            ["SystemChromeDisabledLowColor"] = H(fg.MixWith(bg, 0.48)), ["SystemChromeGrayColor"] = H(fg.MixWith(bg, 0.55)),
            ["SystemChromeHighColor"] = H(fg.MixWith(bg, 0.55)), ["SystemChromeLowColor"] = s.Surface1,
            ["SystemChromeMediumColor"] = s.Surface2, ["SystemChromeMediumLowColor"] = s.Surface3,
            ["SystemChromeWhiteColor"] = H(w), ["SystemErrorTextColor"] = errorText,
            ["SystemListLowColor"] = H(fg.WithAlpha(25)), ["SystemListMediumColor"] = H(fg.WithAlpha(51)),
            ["SystemRegionColor"] = H(bg), ["SystemAccentColor"] = H(ac),
            ["SystemAccentColorLight1"] = H(ac.MixWith(w, 0.25)), ["SystemAccentColorLight2"] = H(ac.MixWith(w, 0.45)),
            ["SystemAccentColorLight3"] = H(ac.MixWith(w, 0.65)), ["SystemAccentColorDark1"] = H(ac.MixWith(k, 0.2)),
            ["SystemAccentColorDark2"] = H(ac.MixWith(k, 0.4)), ["SystemAccentColorDark3"] = H(ac.MixWith(k, 0.6)),
        };
    }
}

/// <summary>Kolor ARGB niezależny od platformy.</summary>
public readonly record struct ThemeColor(byte A, byte R, byte G, byte B)
{
    /// <summary>
    /// Accepts leading '#' characters and surrounding whitespace; anything other than six or eight
    /// hex digits throws FormatException.
    /// </summary>
    public static ThemeColor Parse(string hex)
    {
        var s = hex.Trim().TrimStart('#');
        if ((s.Length != 6 && s.Length != 8) || !uint.TryParse(s, System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture, out var v))
        {
            throw new FormatException($"Nieprawidłowy kolor: '{hex}' (oczekiwano #RRGGBB albo #AARRGGBB).");
        }

        if (s.Length == 6)
        {
            // Six digits mean opaque. Example: #0078D4 becomes 0xFF0078D4, which gives A 255, R 0,
            // G 120, B 212.
            v |= 0xFF000000;
        }

        return new ThemeColor((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
    }

    /// <summary>
    /// Returns a copy in which only the alpha byte differs.
    /// </summary>
    public ThemeColor WithAlpha(byte alpha) => this with { A = alpha };

    /// <summary>Wariant sRGB mieszania dla wyprowadzonych nieprzezroczystych odcieni.</summary>
    public ThemeColor MixWith(ThemeColor target, double amount)
    {
        // Linear interpolation per channel, with amount clamped to 0–1, so 0 keeps this color and
        // 1 gives the target's RGB; alpha stays this color's.
        byte Mix(byte a, byte b) => (byte)Math.Round(a + ((b - a) * Math.Clamp(amount, 0, 1)));
        return new ThemeColor(A, Mix(R, target.R), Mix(G, target.G), Mix(B, target.B));
    }

    /// <summary>Source-over względem nieprzezroczystego tła.</summary>
    public ThemeColor Over(ThemeColor background)
    {
        // The background's alpha is ignored and the result is always opaque. Example: A 51 (0.2)
        // with red 255 over red 0 gives red 51.
        var alpha = A / 255d;
        byte C(byte f, byte b) => (byte)Math.Round((f * alpha) + (b * (1 - alpha)));
        return new ThemeColor(255, C(R, background.R), C(G, background.G), C(B, background.B));
    }

    public double RelativeLuminance
    {
        get
        {
            // Linearizes an sRGB channel as in the WCAG relative-luminance formula; alpha plays no
            // part, so a translucent color must go through Over before it is measured.
            static double L(byte c) { var v = c / 255d; return v <= 0.03928 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4); }
            return (0.2126 * L(R)) + (0.7152 * L(G)) + (0.0722 * L(B));
        }
    }

    public static double Contrast(ThemeColor a, ThemeColor b)
    {
        var (la, lb) = (a.RelativeLuminance, b.RelativeLuminance);
        // WCAG contrast ratio, from 1 for equal luminance to 21 for black against white (1.05 /
        // 0.05); the order of the arguments does not matter.
        return (Math.Max(la, lb) + 0.05) / (Math.Min(la, lb) + 0.05);
    }

    /// <summary>
    /// Always emits #AARRGGBB, so a color parsed from six digits comes back with FF in front.
    /// </summary>
    public override string ToString() => $"#{A:X2}{R:X2}{G:X2}{B:X2}";
}
