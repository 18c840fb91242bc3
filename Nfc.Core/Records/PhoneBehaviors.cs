/*
 * Maps one parsed NDEF record to a PhoneBehavior that holds a support level and a text key for
 * Android and for iOS. Describe dispatches on the record's TNF and type, and hands URI records to
 * ForUri, which picks by scheme, and MIME records to ForMime, which picks by the lowercased media
 * type. MessageNotes then takes the behaviors of a whole message in record order and turns the
 * first record's levels, plus any Android app records, into note keys. Nothing is stored between
 * calls.
 */
using Nfc.Core.Ndef;

namespace Nfc.Core.Records;

/// <summary>
/// Beschrijft wat een telefoon doet met een NDEF-record. Android handelt de
/// eerste record af; op iPhone wordt hooguit de eerste *meteen bruikbare*
/// record geopend.
/// </summary>
public static class PhoneBehaviors
{
    public static PhoneBehavior Describe(NdefRecord record)
    {
        switch (record.Tnf)
        {
            // This case matches only when TryGetUri succeeds, so a "U" record whose URI cannot be
            // read falls through to the default app-only behavior.
            case Tnf.WellKnown when record.TypeAsString == "U" && record.TryGetUri(out var uri):
                return ForUri(uri);
            case Tnf.WellKnown when record.TypeAsString == "T":
                return new PhoneBehavior(PhoneSupport.Partial, "ph_and_text", PhoneSupport.None, "ph_ios_text");
            case Tnf.WellKnown when record.TypeAsString == "Sp":
                return new PhoneBehavior(PhoneSupport.Full, "ph_and_poster", PhoneSupport.Full, "ph_ios_poster");
            case Tnf.MimeMedia:
                // The type is lowercased so that a type such as "Text/VCard" still matches the
                // lowercase patterns in ForMime.
                return ForMime(record.TypeAsString.ToLowerInvariant());
            case Tnf.External when record.TypeAsString == "android.com:pkg":
                // Geldt alleen op Android; iOS ziet deze record vrijwel niet.
                return new PhoneBehavior(PhoneSupport.Full, "ph_and_aar", PhoneSupport.None, "ph_ios_ignored")
                { IsAndroidAppRecord = true };
            case Tnf.Empty:
                return new PhoneBehavior(PhoneSupport.None, "ph_and_ignored", PhoneSupport.None, "ph_ios_ignored");
            default:
                return new PhoneBehavior(PhoneSupport.Partial, "ph_and_app_only", PhoneSupport.None, "ph_ios_app_only");
        }
    }

    private static PhoneBehavior ForUri(string uri)
    {
        var i = uri.IndexOf(':');
        var scheme = i > 0 ? uri[..i].ToLowerInvariant() : "";
        switch (scheme)
        {
            case "http":
            case "https":
                return new PhoneBehavior(PhoneSupport.Full, "ph_and_web", PhoneSupport.Full, "ph_ios_web");
            case "tel":
                return new PhoneBehavior(PhoneSupport.Full, "ph_and_tel", PhoneSupport.Full, "ph_ios_tel");
            case "mailto":
                return new PhoneBehavior(PhoneSupport.Full, "ph_and_mail", PhoneSupport.Full, "ph_ios_mail");
            case "smsto":
            case "sms":
                return new PhoneBehavior(PhoneSupport.Full, "ph_and_sms", PhoneSupport.Full, "ph_ios_sms");
            case "geo":
                return new PhoneBehavior(PhoneSupport.Full, "ph_and_geo", PhoneSupport.None, "ph_ios_geo");
            case "google.navigation":
            case "google.streetview":
                return new PhoneBehavior(PhoneSupport.Partial, "ph_and_gmaps", PhoneSupport.None, "ph_ios_geo");
            case "facetime":
            case "facetime-audio":
                return new PhoneBehavior(PhoneSupport.None, "ph_and_facetime", PhoneSupport.Full, "ph_ios_facetime");
            case "ftp":
            case "ftps":
                return new PhoneBehavior(PhoneSupport.Partial, "ph_and_app_only", PhoneSupport.None, "ph_ios_scheme");
            default:
                return new PhoneBehavior(PhoneSupport.Partial, "ph_and_scheme", PhoneSupport.None, "ph_ios_scheme");
        }
    }

    private static PhoneBehavior ForMime(string mime) => mime switch
    {
        "text/vcard" or "text/x-vcard" =>
            new PhoneBehavior(PhoneSupport.Full, "ph_and_vcard", PhoneSupport.None, "ph_ios_vcard"),
        "application/vnd.wfa.wsc" =>
            new PhoneBehavior(PhoneSupport.Full, "ph_and_wifi", PhoneSupport.None, "ph_ios_wifi"),
        "application/vnd.bluetooth.ep.oob" =>
            new PhoneBehavior(PhoneSupport.Full, "ph_and_bt", PhoneSupport.None, "ph_ios_bt"),
        _ =>
            new PhoneBehavior(PhoneSupport.Partial, "ph_and_app_only", PhoneSupport.None, "ph_ios_app_only"),
    };

    /// <summary>Losse regels die bij een hele boodschap horen.</summary>
    public static IReadOnlyList<string> MessageNotes(IReadOnlyList<PhoneBehavior> records)
    {
        var notes = new List<string>();
        // An empty message gets no notes at all, not even the iOS or Android warnings.
        if (records.Count == 0) return notes;

        var first = records[0];
        if (records.Count > 1)
        {
            notes.Add("ph_note_first_only"); // Android leest alleen de eerste record
        }
        // Skip(1) means an app record only triggers this note when it is not the first record.
        if (records.Skip(1).Any(r => r.IsAndroidAppRecord))
        {
            notes.Add("ph_note_aar");
        }
        // For example, [geo, https]: geo is None on iOS but https is Full, so the note advises
        // moving a record to the front.
        if (first.Ios != PhoneSupport.Full)
        {
            notes.Add(records.Skip(1).Any(r => r.Ios == PhoneSupport.Full)
                ? "ph_note_ios_move_first"
                : "ph_note_ios_nothing");
        }
        // This scans all records, so a message [empty, app record] skips this note even though its
        // first record does nothing on Android; it gets "ph_note_aar" instead.
        if (first.Android == PhoneSupport.None && !records.Any(r => r.IsAndroidAppRecord))
        {
            notes.Add("ph_note_and_nothing");
        }
        return notes;
    }
}
