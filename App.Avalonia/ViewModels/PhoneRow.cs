using App.Avalonia.Themes;
using Avalonia.Media;
using Nfc.Core.Localization;
using Nfc.Core.Records;

namespace App.Avalonia.ViewModels;

/// <summary>
/// Phone preview row: what Android and an iPhone do with one record, as mark, colour and note.
/// </summary>
public sealed record PhoneRow(string Title, PhoneBehavior Behavior)
{
    public string AndroidMark => Mark(Behavior.Android);
    public IBrush AndroidBrush => Brush(Behavior.Android);
    public string AndroidNote => Translator.T(Behavior.AndroidKey);
    public string IphoneMark => Mark(Behavior.Ios);
    public IBrush IphoneBrush => Brush(Behavior.Ios);
    public string IphoneNote => Translator.T(Behavior.IosKey);

    private static string Mark(PhoneSupport s) => s switch { PhoneSupport.Full => "✓", PhoneSupport.Partial => "~", _ => "✗" };

    private static IBrush Brush(PhoneSupport s) => s switch
    {
        PhoneSupport.Full => ThemeBrushes.TextSuccess,
        PhoneSupport.Partial => ThemeBrushes.TextWarning,
        _ => ThemeBrushes.TextError,
    };
}
