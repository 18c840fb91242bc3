/*
 * Converts between vCard text and ContactModel in both directions. ParseAll finds each BEGIN:VCARD
 * block and hands it to TryParse. TryParse normalizes line endings, unfolds continuation lines,
 * and splits each property into name, parameters and value. It maps the known properties onto the
 * model and ignores the rest. VCardWriter emits version 3.0 cards with CRLF endings, escaping
 * values with Esc in a form that Unescape reverses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Nfc.Core.Localization;

namespace Nfc.Records;

/// <summary>
/// Tolerant vCard parser.
/// </summary>
public static class VCardParser
{
    public static IReadOnlyList<ContactModel> ParseAll(string text)
    {
        var normalized = text.Replace("\r\n", "\n").Replace("\r", "\n");
        var result = new List<ContactModel>();
        var index = 0;
        while (true)
        {
            var start = normalized.IndexOf("BEGIN:VCARD", index, StringComparison.OrdinalIgnoreCase);
            if (start < 0) break;
            var end = normalized.IndexOf("END:VCARD", start, StringComparison.OrdinalIgnoreCase);
            // An unterminated card runs to the end of the text. Moving index past each block
            // guarantees that the loop ends.
            var stop = end < 0 ? normalized.Length : end + "END:VCARD".Length;
            // A block that fails TryParse is skipped, and scanning continues with the next block.
            if (TryParse(normalized[start..stop], out var model)) result.Add(model);
            index = stop;
        }
        return result;
    }

    public static bool TryParse(string text, out ContactModel model)
    {
        model = new ContactModel();
        var lines = text.Replace("\r\n", "\n").Replace("\r", "\n");
        // Soft line breaks (an = at the end of a line) are joined only when quoted-printable
        // appears somewhere in the card; otherwise they are left untouched.
        if (lines.Contains("QUOTED-PRINTABLE", StringComparison.OrdinalIgnoreCase)) lines = lines.Replace("=\n", "");
        // Unfolds continuation lines by removing a newline that is followed by a space or tab, and
        // drops blank lines.
        var rows = lines.Replace("\n ", "").Replace("\n\t", "").Split('\n', StringSplitOptions.RemoveEmptyEntries);

        var inCard = false;
        var fn = "";
        foreach (var raw in rows)
        {
            var line = raw.Trim();
            if (line.Equals("BEGIN:VCARD", StringComparison.OrdinalIgnoreCase)) { inCard = true; continue; }
            // Only the first card is read, and any lines after its END line are ignored.
            if (line.Equals("END:VCARD", StringComparison.OrdinalIgnoreCase)) break;
            if (!inCard) continue;

            var colon = line.IndexOf(':');
            // A line with no colon, or one that starts with a colon, has no property name and is
            // skipped.
            if (colon <= 0) continue;
            var meta = line[..colon].Split(';');
            var prop = meta[0].ToUpperInvariant();
            // A group prefix is dropped, so item1.TEL is handled as TEL.
            var dot = prop.IndexOf('.');
            if (dot >= 0) prop = prop[(dot + 1)..];
            // Parameters become a lower-cased set. TYPE=CELL,VOICE yields cell and voice, while
            // bare parameters such as ENCODING=QUOTED-PRINTABLE are kept whole. That is why the
            // encoding check below looks for the full "encoding=quoted-printable" string.
            var types = meta.Skip(1).SelectMany(p =>
                    p.StartsWith("TYPE=", StringComparison.OrdinalIgnoreCase)
                        ? p[5..].Split(',') : new[] { p })
                        .Select(p => p.ToLowerInvariant()).ToHashSet();
            var value = line[(colon + 1)..];
            if (types.Contains("encoding=quoted-printable") || types.Contains("quoted-printable"))
                value = DecodeQuotedPrintable(value, Charset(types));

            switch (prop)
            {
                case "N":
                    // N is ordered as family name first, then given name, so index 0 is the last
                    // name and index 1 the first name.
                    var n = Split(value);
                    model.LastName = At(n, 0);
                    model.FirstName = At(n, 1);
                    break;
                case "FN": fn = Unescape(value); break;
                case "ORG": model.Organization = At(Split(value), 0); break;
                case "TITLE": model.Title = Unescape(value); break;
                // The phone kind is chosen in priority order: cell or mobile wins, then home.
                // Anything else, including no type at all, counts as Work.
                case "TEL":
                    model.Phones.Add(new ContactPhone(
                        types.Contains("cell") || types.Contains("mobile") ? PhoneKind.Mobile :
                        types.Contains("home") ? PhoneKind.Home : PhoneKind.Work,
                        Unescape(value)));
                    break;
                case "EMAIL":
                    model.Emails.Add(new ContactEmail(types.Contains("home") ? EmailKind.Home : EmailKind.Work,
                        Unescape(value)));
                    break;
                case "URL": model.Website = Unescape(value); break;
                // ADR components are PO box, extended address, street, city, region, postal code
                // and country. The first two and the region at index 4 are not kept.
                case "ADR":
                    var a = Split(value);
                    model.Street = At(a, 2);
                    model.City = At(a, 3);
                    model.PostalCode = At(a, 5);
                    model.Country = At(a, 6);
                    break;
                case "NOTE": model.Note = Unescape(value); break;
            }
        }
        // FN is used only when N gave no name. Text before the last space becomes the first name
        // and the rest the last name, so "First Middle Last" gives "First Middle" and "Last". A
        // name with no space goes whole into FirstName.
        if (string.IsNullOrWhiteSpace(model.FirstName) && string.IsNullOrWhiteSpace(model.LastName) && !string.IsNullOrWhiteSpace(fn))
        {
            var i = fn.LastIndexOf(' ');
            if (i > 0) { model.FirstName = fn[..i]; model.LastName = fn[(i + 1)..]; }
            else model.FirstName = fn;
        }
        // Fails when no BEGIN line was seen, or when the card yields no name, phone or email.
        return inCard && (model.DisplayName.Length > 0 || model.Phones.Count > 0 || model.Emails.Count > 0);
    }

    /// <summary>
    /// Splits only on unescaped semicolons. An escaped character keeps its backslash so that
    /// Unescape can turn it into a literal. For example, a\;b;c yields "a;b" and "c".
    /// </summary>
    static string[] Split(string v)
    {
        var list = new List<string>();
        var cur = new StringBuilder();
        var esc = false;
        foreach (var c in v)
        {
            if (esc) { cur.Append('\\').Append(c); esc = false; }
            else if (c == '\\') esc = true;
            else if (c == ';') { list.Add(Unescape(cur.ToString())); cur.Clear(); }
            else cur.Append(c);
        }
        list.Add(Unescape(cur.ToString()));
        return list.ToArray();
    }

    /// <summary>
    /// A missing trailing component becomes an empty string instead of throwing.
    /// </summary>
    static string At(string[] arr, int index) => index < arr.Length ? arr[index].Trim() : "";

    static Encoding Charset(HashSet<string> types)
    {
        // Reads the charset= parameter. With none, or with UTF-8, UTF-8 is used, and an unknown
        // name falls back to Latin-1.
        var name = types.FirstOrDefault(t => t.StartsWith("charset=", StringComparison.Ordinal))?[8..];
        if (name is null or "utf-8" or "utf8") return Encoding.UTF8;
        try { return Encoding.GetEncoding(name); }
        catch (ArgumentException) { return Encoding.Latin1; }
    }

    static string DecodeQuotedPrintable(string value, Encoding encoding)
    {
        var bytes = new List<byte>(value.Length);
        for (var i = 0; i < value.Length; i++)
        {
            // Only an = followed by two hex digits is decoded, and a stray = is kept as a literal
            // character. Other characters are added as their UTF-8 bytes. All bytes are then
            // decoded together in the card's charset, so a multi-byte character spread over
            // several =XX codes comes out whole.
            if (value[i] == '=' && i + 2 < value.Length && Uri.IsHexDigit(value[i + 1]) && Uri.IsHexDigit(value[i + 2]))
            {
                bytes.Add(Convert.ToByte(value[(i + 1)..(i + 3)], 16));
                i += 2;
            }
            else
            {
                bytes.AddRange(Encoding.UTF8.GetBytes(value[i].ToString()));
            }
        }
        return encoding.GetString(bytes.ToArray());
    }

    /// <summary>
    /// Backslash pairs are first swapped for a NUL marker, so an escaped backslash followed by n
    /// stays literal instead of becoming a newline. The marker is turned back into a single
    /// backslash at the end.
    /// </summary>
    static string Unescape(string s) =>
        s.Trim().Replace("\\\\", "\0").Replace("\\n", "\n").Replace("\\N", "\n").Replace("\\;", ";").Replace("\\,", ",").Replace("\0", "\\");
}

public static class VCardWriter
{
    public static string Write(ContactModel c)
    {
        var sb = new StringBuilder();
        void Line(string s) => sb.Append(s).Append("\r\n");

        Line("BEGIN:VCARD");
        Line("VERSION:3.0");
        // The empty trailing components give N its full five parts.
        Line($"N:{Esc(c.LastName)};{Esc(c.FirstName)};;;");
        Line("FN:" + Esc(c.DisplayName));
        if (Has(c.Organization)) Line("ORG:" + Esc(c.Organization));
        if (Has(c.Title)) Line("TITLE:" + Esc(c.Title));
        foreach (var p in c.Phones.Where(p => Has(p.Number)))
            Line("TEL;TYPE=" + PhoneType(p.Kind) + ":" + Esc(p.Number));
        foreach (var e in c.Emails.Where(e => Has(e.Address)))
            Line("EMAIL;TYPE=INTERNET," + (e.Kind == EmailKind.Home ? "HOME" : "WORK") + ":" + Esc(e.Address));
        // The URL is not escaped, only stripped of line breaks, so any commas or semicolons in it
        // are written literally.
        if (Has(c.Website)) Line("URL:" + c.Website.Trim().Replace("\r", "").Replace("\n", ""));
        // The PO box, extended address and region are left empty, matching the positions the
        // parser reads.
        if (c.HasAddress) Line($"ADR;TYPE=WORK:;;{Esc(c.Street)};{Esc(c.City)};;{Esc(c.PostalCode)};{Esc(c.Country)}");
        if (Has(c.Note)) Line("NOTE:" + Esc(c.Note));
        Line("END:VCARD");
        return sb.ToString();
    }

    static bool Has(string s) => !string.IsNullOrWhiteSpace(s);
    static string PhoneType(PhoneKind k) => k switch
    {
        PhoneKind.Mobile => "CELL",
        PhoneKind.Home => "HOME",
        _ => "WORK"
    };

    /// <summary>
    /// Backslashes are escaped first so that the backslashes added for semicolons and commas are
    /// not doubled. Every newline form becomes the two characters \n.
    /// </summary>
    internal static string Esc(string s) =>
        s.Trim().Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,")
         .Replace("\r\n", "\\n").Replace("\n", "\\n").Replace("\r", "\\n");
}
