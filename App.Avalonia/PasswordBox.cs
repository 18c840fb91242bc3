using Avalonia.Controls;
using Avalonia.Media;

namespace App.Avalonia;

/// <summary>
/// Helpers for a password TextBox. Masking is done via <see cref="TextBox.PasswordChar"/>.
/// </summary>
public static class PasswordBox
{
    /// <summary>Bullet mask character.</summary>
    public const char MaskChar = '\u2022';

    /// <summary>Create a TextBox configured as a masked password field.</summary>
    public static TextBox Create(string? watermark = null)
    {
        var tb = new TextBox
        {
            PasswordChar = MaskChar,
            Watermark = watermark
        };
        tb.Classes.Add("password");
        return tb;
    }
}
