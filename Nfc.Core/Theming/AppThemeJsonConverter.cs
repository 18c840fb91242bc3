/*
 * Reads an AppTheme from JSON tolerantly and writes it back with ToString. A string must name a
 * defined member, ignoring case, and a number must be a defined Int32 value; any other token is
 * skipped, and every rejected value becomes System.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Nfc.Core.Theming;

/// <summary>
/// Odporny odczyt motywu: znane etykiety pozostają stałymi motywami,
/// puste/liczbowe/nieznane etykiety wracają do System.
/// </summary>
public sealed class AppThemeJsonConverter : JsonConverter<AppTheme>
{
    public override AppTheme Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.String:
                var label = reader.GetString();
                // The leading-digit check runs after trimming, so numeric strings such as "1" or "
                // 2", which Enum.TryParse would accept as a member's value, become System instead.
                return string.IsNullOrWhiteSpace(label)
                    || char.IsDigit(label.Trim()[0])
                    || !Enum.TryParse<AppTheme>(label, ignoreCase: true, out var theme)
                    || !Enum.IsDefined(theme)
                    ? AppTheme.System : theme;
            case JsonTokenType.Number:
                return reader.TryGetInt32(out var number) && Enum.IsDefined(typeof(AppTheme), number)
                    ? (AppTheme)number : AppTheme.System;
            default:
                reader.Skip();
                return AppTheme.System;
        }
    }

    public override void Write(Utf8JsonWriter writer, AppTheme value, JsonSerializerOptions options)
        => writer.WriteStringValue(value.ToString());
}
