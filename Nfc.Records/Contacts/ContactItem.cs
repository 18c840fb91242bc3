/*
 * Exposes a contact as a flat set of named form fields and converts between those fields and a
 * ContactModel. All other operations go through that model. Validate, Build and Parse delegate to
 * a shared ContactRecordModule, PreviewText renders the model as vCard text, and Summary uses the
 * model's display name. Each of these calls rebuilds the model from the current field values, so
 * edits show at once.
 */
using System.Collections.Generic;
using Nfc.Core.Ndef;
using Nfc.Core.Localization;
using Nfc.Core.Records;

namespace Nfc.Records;

public sealed class ContactItem : RecordItem
{
    public const string TypeIdValue = "contact";

    public ContactItem() : base(TypeIdValue, "type_contact", CreateRows()) { }

    /// <summary>
    /// The keys given here must match the keys read in ToModel and written in LoadModel, since all
    /// three refer to the same fields by name.
    /// </summary>
    static IReadOnlyList<FieldRow> CreateRows() => new[]
    {
        FieldRow.Of(
            new FieldModel("firstName", "f_first_name"),
            new FieldModel("lastName", "f_last_name")),
        FieldRow.Of(
            new FieldModel("organization", "f_organization"),
            new FieldModel("title", "f_title")),
        FieldRow.Of("f_phones", new FieldModel("phoneMobile", "f_phone_mobile")),
        FieldRow.Of(
            new FieldModel("phoneWork", "f_phone_work"),
            new FieldModel("phoneHome", "f_phone_home")),
        FieldRow.Of("f_email_web",
            new FieldModel("emailWork", "f_email_work"),
            new FieldModel("emailHome", "f_email_home")),
        FieldRow.Of(new FieldModel("website", "f_website")),
        FieldRow.Of("f_address", new FieldModel("street", "f_street")),
        FieldRow.Of(
            new FieldModel("postalCode", "f_postal_code"),
            new FieldModel("city", "f_city"),
            new FieldModel("country", "f_country")),
        FieldRow.Of("f_note", new FieldModel("note", "f_note", "", true))
    };

    /// <summary>
    /// A single module instance is shared by all ContactItems for validation, building and parsing.
    /// </summary>
    static readonly ContactRecordModule Module = new();

    public ContactModel ToModel()
    {
        var m = new ContactModel
        {
            FirstName = Get("firstName"),
            LastName = Get("lastName"),
            Organization = Get("organization"),
            Title = Get("title"),
            Website = Get("website"),
            Street = Get("street"),
            City = Get("city"),
            PostalCode = Get("postalCode"),
            Country = Get("country"),
            Note = Get("note")
        };

        // A phone is added only when its field is not blank, so empty fields produce no entries.
        // Entries are added in a fixed order: mobile, work and home phones, then work and home
        // emails.
        void Phone(string key, PhoneKind k)
        {
            if (!string.IsNullOrWhiteSpace(Get(key))) m.Phones.Add(new ContactPhone(k, Get(key)));
        }
        void Email(string key, EmailKind k)
        {
            if (!string.IsNullOrWhiteSpace(Get(key))) m.Emails.Add(new ContactEmail(k, Get(key)));
        }
        Phone("phoneMobile", PhoneKind.Mobile);
        Phone("phoneWork", PhoneKind.Work);
        Phone("phoneHome", PhoneKind.Home);
        Email("emailWork", EmailKind.Work);
        Email("emailHome", EmailKind.Home);
        return m;
    }

    public void LoadModel(ContactModel m)
    {
        // The form holds one number and one address per kind. If the model has several of a kind,
        // only the first is loaded, and a missing kind becomes an empty string. For example, with
        // two Work phones, phoneWork gets the first, and the second is gone after the next
        // ToModel.
        string Phone(PhoneKind k) => m.Phones.FirstOrDefault(p => p.Kind == k)?.Number ?? "";
        string Email(EmailKind k) => m.Emails.FirstOrDefault(e => e.Kind == k)?.Address ?? "";
        SetValues(new Dictionary<string, string>
        {
            ["firstName"] = m.FirstName, ["lastName"] = m.LastName,
            ["organization"] = m.Organization, ["title"] = m.Title,
            ["phoneMobile"] = Phone(PhoneKind.Mobile), ["phoneWork"] = Phone(PhoneKind.Work), ["phoneHome"] = Phone(PhoneKind.Home),
            ["emailWork"] = Email(EmailKind.Work), ["emailHome"] = Email(EmailKind.Home),
            ["website"] = m.Website,
            ["street"] = m.Street, ["postalCode"] = m.PostalCode, ["city"] = m.City, ["country"] = m.Country,
            ["note"] = m.Note
        });
    }

    public override string Summary
    {
        get
        {
            // When the model's display name is empty, the localized empty-contact placeholder is
            // shown instead.
            var n = ToModel().DisplayName;
            return n.Length > 0 ? n : Translator.T("item_empty_contact");
        }
    }

    public override IReadOnlyList<string> Validate() => Module.Validate(ToModel());
    public override NdefRecord Build() => Module.Build(ToModel());

    public override string PreviewText => VCardWriter.Write(ToModel());

    /// <summary>
    /// Returns null when the module cannot read the record. Otherwise the parsed model is loaded
    /// with the same one-per-kind limit as LoadModel.
    /// </summary>
    public static ContactItem? Parse(NdefRecord record)
    {
        if (!Module.TryParse(record, out var c)) return null;
        var item = new ContactItem();
        item.LoadModel(c);
        return item;
    }
}
