using System.Globalization;
using System.Text.RegularExpressions;
using Nfc.Core.Localization;

namespace Nfc.Records;

/// <summary>Validation and formatting shared by the record items.</summary>
public static class Rules
{
    public static string T(string key, params object[] args) => Translator.T(key, args);

    public static void Required(List<string> errors, string value, string fieldKey)
    {
        if (string.IsNullOrWhiteSpace(value)) errors.Add(T("v_required", T(fieldKey)));
    }

    /// <summary>An absolute web address with one of <paramref name="schemes"/> (http/https if none); https:// is added when no scheme is typed.</summary>
    public static bool TryWebUrl(string value, out string normalized, params string[] schemes)
    {
        normalized = value.Trim();
        if (!normalized.Contains("://")) normalized = "https://" + normalized;
        return Uri.TryCreate(normalized, UriKind.Absolute, out var uri) && !normalized.Any(char.IsWhiteSpace)
            && (schemes.Length > 0 ? schemes : ["http", "https"]).Contains(uri.Scheme) && uri.Host.Contains('.');
    }

    public static string Esc(string s) => Uri.EscapeDataString(s.Trim());

    /// <summary>Invariant number; a decimal comma is read as a point.</summary>
    public static bool TryNumber(string s, out double value) =>
        double.TryParse(s.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value)
        && double.IsFinite(value);

    public static string Num(double value) => value.ToString("0.#######", CultureInfo.InvariantCulture);

    public static bool TryLatitude(string s, out double value) => TryNumber(s, out value) && Math.Abs(value) <= 90;
    public static bool TryLongitude(string s, out double value) => TryNumber(s, out value) && Math.Abs(value) <= 180;

    public static string CleanPhone(string s) => Regex.Replace(s.Trim(), @"[\s\-./()]", "");
    public static bool IsPhone(string s) => Regex.IsMatch(CleanPhone(s), @"^\+?\d{3,15}$");
    public static bool IsEmail(string s) => Regex.IsMatch(s.Trim(), @"^[^@\s]+@[^@\s]+\.[^@\s]+$");

    public static string Truncate(string s, int max) => s.Length <= max ? s : s[..max] + "…";
}
