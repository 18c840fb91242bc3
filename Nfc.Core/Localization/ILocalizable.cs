namespace Nfc.Core.Localization;

/// <summary>
/// Implemented by views that must redraw their text when the language changes.
/// </summary>
public interface ILocalizable
{
    /// <summary>Pārzīmēt visus teksta attēlojumus pašreizējā valodā.</summary>
    void RefreshLocalization();
}
