/*
 * Describes how an NTAG tag should be protected and turns user-entered text into password and PACK
 * bytes. TagProtection is an immutable record whose flags (HasPassword, ProtectRead, IsPermanent,
 * RequiresPassword) follow from its kind plus the counter options. The WithPassword and
 * WithCounter factories check byte lengths and choose the kind. TagPack and TagPassword parse UI
 * text in try-pattern style, returning a localized error message on rejection.
 */
using System.Linq;

namespace Nfc.Core.Tags;

/// <summary>
/// Protection of an NTAG tag: simple password or permanently locked tag.
/// </summary>
public sealed record TagProtection(ProtectionKind Kind, byte[]? Password = null, byte[]? ReadPassword = null,
    bool EnableCounter = false, bool ProtectCounterWithPassword = false, int? FirstProtectedPage = null,
    int AuthLimit = 0, byte[]? Pack = null, bool LockConfiguration = false)
{
    public static readonly TagProtection None = new(ProtectionKind.None);
    public static readonly TagProtection Permanent = new(ProtectionKind.Permanent);
    public const int MinFirstProtectedPage = 4;
    public const int MaxAuthLimit = 7;

    /// <summary>
    /// An AuthLimit of 0 counts as unset, so only a non-null page, non-null PACK or nonzero limit
    /// makes this true.
    /// </summary>
    public bool HasAdvancedPassword => FirstProtectedPage is not null || AuthLimit != 0 || Pack is not null;
    public bool IsEmpty => Kind == ProtectionKind.None && !EnableCounter && !LockConfiguration;
    public bool HasPassword => Kind is ProtectionKind.Password or ProtectionKind.ReadPasswordAndPermanent
                                    or ProtectionKind.ReadWritePassword;

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so a counter-only protection built by WithCounter(pw,
    /// true) requires a password even though Kind is None.
    /// </summary>
    public bool RequiresPassword => HasPassword || EnableCounter && ProtectCounterWithPassword;
    public bool ProtectRead => Kind is ProtectionKind.ReadPasswordAndPermanent or ProtectionKind.ReadWritePassword;
    public bool IsPermanent => Kind is ProtectionKind.Permanent or ProtectionKind.ReadPasswordAndPermanent;

    /// <summary>True when separate passwords for reading and writing are set.</summary>
    public bool HasSeparateReadPassword => Kind == ProtectionKind.ReadWritePassword
        && Password is not null && ReadPassword is not null && !Password.AsSpan().SequenceEqual(ReadPassword);

    public static TagProtection WithPassword(byte[] password, bool protectRead = false,
        bool permanentLock = false, byte[]? readPassword = null,
        bool enableCounter = false, bool protectCounter = false)
    {
        if (password is not { Length: 4 }) throw new ArgumentException("The NTAG password must be exactly 4 bytes.", nameof(password));
        if (readPassword is not null && readPassword.Length != 4) throw new ArgumentException("The read password must be exactly 4 bytes.", nameof(readPassword));
        // Permanent lock is only allowed together with read protection; permanentLock without
        // protectRead throws instead of picking a kind.
        var kind = permanentLock
            ? protectRead ? ProtectionKind.ReadPasswordAndPermanent
                          : throw new ArgumentException("Permanent lock cannot be combined with write-only password.", nameof(permanentLock))
            : protectRead ? ProtectionKind.ReadWritePassword : ProtectionKind.Password;
        // The read password is kept only for ReadWritePassword, and counter protection is stored
        // only when the counter is enabled: enableCounter false with protectCounter true gives
        // ProtectCounterWithPassword false.
        return new TagProtection(kind, password,
            protectRead && !permanentLock ? readPassword : null,
            enableCounter, enableCounter && protectCounter);
    }

    /// <summary>
    /// Counter settings without tag password protection.
    /// </summary>
    public static TagProtection WithCounter(byte[]? password = null, bool protectCounter = false)
    {
        // The password is checked and kept only when the counter is protected; otherwise it is
        // dropped to null.
        if (protectCounter && password is not { Length: 4 })
            throw new ArgumentException("The NTAG password must be exactly 4 bytes.", nameof(password));
        return new TagProtection(ProtectionKind.None,
            protectCounter ? password : null, EnableCounter: true, ProtectCounterWithPassword: protectCounter);
    }
}

/// <summary>
/// PACK parsing: empty, exactly 2 ASCII characters, or exactly 4 hex digits.
/// </summary>
public static class TagPack
{
    public static bool TryParse(string? text, out byte[]? bytes, out string? error)
    {
        bytes = null;
        error = null;
        // Null or empty text is a valid "no PACK" result, with bytes left null and no error.
        if (string.IsNullOrEmpty(text)) return true;
        // ' ' to '~' is printable ASCII, so each character becomes one byte. Both accepted forms
        // yield 2 bytes, e.g. "AB" → 41 42 and "4142" → 41 42.
        if (text.Length == 2 && text.All(ch => ch is >= ' ' and <= '~'))
            bytes = System.Text.Encoding.ASCII.GetBytes(text);
        else if (text.Length == 4 && text.All(Uri.IsHexDigit))
            bytes = Convert.FromHexString(text);
        else
        {
            error = Localization.Translator.T("pack_invalid");
            return false;
        }
        return true;
    }
}

/// <summary>
/// Password representation in the UI: exactly 4 ASCII characters or
/// 8 hex digits. Default factory password (4 FF bytes) is rejected.
/// </summary>
public static class TagPassword
{
    public static string FormatHint => Localization.Translator.T("pw_format_hint");

    public static bool TryParse(string? text, out byte[] bytes, out string? error)
    {
        bytes = Array.Empty<byte>();
        error = null;
        if (string.IsNullOrEmpty(text))
        {
            error = Localization.Translator.T("pw_required", FormatHint);
            return false;
        }
        // Both forms yield 4 bytes, e.g. "1A2B3C4D" → 1A 2B 3C 4D.
        if (text.Length == 4 && text.All(ch => ch is >= ' ' and <= '~'))
            bytes = System.Text.Encoding.ASCII.GetBytes(text);
        else if (text.Length == 8 && text.All(Uri.IsHexDigit))
            bytes = Convert.FromHexString(text);
        else
        {
            error = Localization.Translator.T("pw_invalid", FormatHint);
            return false;
        }
        // Printable ASCII never produces 0xFF, so only hex input such as "ffffffff" reaches this
        // rejection. Bytes are reset so a caller never sees them on failure.
        if (bytes.All(b => b == 0xFF))
        {
            bytes = Array.Empty<byte>();
            error = Localization.Translator.T("pw_default");
            return false;
        }
        return true;
    }

    /// <summary>Cryptographically random password that is not the default factory password.</summary>
    public static string Generate()
    {
        byte[] bytes;
        // Redraws on an all-0xFF result; the returned 8 uppercase hex digits always pass
        // TagPassword.TryParse.
        do { bytes = System.Security.Cryptography.RandomNumberGenerator.GetBytes(4); }
        while (bytes.All(x => x == 0xFF));
        return Convert.ToHexString(bytes);
    }
}
