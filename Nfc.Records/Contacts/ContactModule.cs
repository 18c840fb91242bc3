using System.Collections.Generic;
using System.Linq;
using System.Text;
using Nfc.Core.Ndef;
using Nfc.Core.Localization;

namespace Nfc.Records;

public enum PhoneKind { Mobile, Work, Home }
public enum EmailKind { Work, Home }

public sealed record ContactPhone(PhoneKind Kind, string Number);
public sealed record ContactEmail(EmailKind Kind, string Address);

public sealed class ContactModel
{
    public string FirstName { get; set; } = "";
    public string LastName { get; set; } = "";
    /// <summary>
    /// Joins the first and last names and trims the result, so "" and "Lee" give "Lee"; when both
    /// names are blank it falls back to the trimmed Organization instead.
    /// </summary>
    public string DisplayName
    {
        get
        {
            var n = (FirstName + " " + LastName).Trim();
            return n.Length > 0 ? n : Organization.Trim();
        }
    }
    public string Organization { get; set; } = "";
    public string Title { get; set; } = "";

    public List<ContactPhone> Phones { get; set; } = new();
    public List<ContactEmail> Emails { get; set; } = new();

    public string Website { get; set; } = "";

    public string Street { get; set; } = "";
    public string City { get; set; } = "";
    public string PostalCode { get; set; } = "";
    public string Country { get; set; } = "";
    /// <summary>
    /// The four parts are concatenated before the blank check, so any single non-blank part makes
    /// this true.
    /// </summary>
    public bool HasAddress => !string.IsNullOrWhiteSpace(Street + City + PostalCode + Country);

    public string Note { get; set; } = "";
}

public sealed class ContactRecordModule
{
    public const string MimeType = "text/vcard";

    public string Id => ContactItem.TypeIdValue;
    public string DisplayName => Translator.T("type_contact");

    /// <summary>
    /// Collects every problem rather than stopping at the first, and an empty list means the model
    /// passed; phone and email entries with blank values are skipped instead of reported.
    /// </summary>
    public IReadOnlyList<string> Validate(ContactModel m)
    {
        var errors = new List<string>();
        // Because DisplayName falls back to Organization, a contact with only an organization
        // passes this check.
        if (string.IsNullOrWhiteSpace(m.DisplayName)) errors.Add(Translator.T("v_contact_name"));
        foreach (var p in m.Phones.Where(p => !string.IsNullOrWhiteSpace(p.Number)))
            if (!Rules.IsPhone(p.Number)) errors.Add(Translator.T("v_phone", p.Number));
        foreach (var e in m.Emails.Where(e => !string.IsNullOrWhiteSpace(e.Address)))
            if (!Rules.IsEmail(e.Address)) errors.Add(Translator.T("v_email", e.Address));
        return errors;
    }

    /// <summary>
    /// The vCard text is encoded as UTF-8 and stored as a MIME record typed text/vcard.
    /// </summary>
    public NdefRecord Build(ContactModel model)
        => NdefRecord.Mime(MimeType, Encoding.UTF8.GetBytes(VCardWriter.Write(model)));

    public bool TryParse(NdefRecord record, out ContactModel model)
    {
        // Assigned first so the out value is an empty model on every early false return.
        model = new ContactModel();
        if (record.Tnf != Tnf.MimeMedia) return false;
        // Lowercased so the type match ignores case, and three vCard MIME types are accepted.
        var type = record.TypeAsString.ToLowerInvariant();
        if (type != MimeType && type != "text/x-vcard" && type != "text/directory") return false;
        return VCardParser.TryParse(Encoding.UTF8.GetString(record.Payload), out model);
    }
}
