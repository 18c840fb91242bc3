/*
 * Defines an emergency-information record item: a fixed form holding name, birth date, blood type,
 * medical text fields, an emergency contact and notes. Validate checks the form, Compose flattens
 * it into localized "Label: value" lines, and Build writes that text as an NDEF Text record tagged
 * with the current translator language; PreviewText and Summary reuse the same helpers for
 * display.
 */
using Nfc.Core.Localization;
using Nfc.Core.Ndef;
using Nfc.Core.Records;

namespace Nfc.Records;

public sealed class EmergencyItem : RecordItem
{
    public const string TypeId = "emergency";

    public EmergencyItem() : base(TypeId, "t_emergency", new[]
    {
        FieldRow.Of(new FieldModel("name", "f_full_name")),
        FieldRow.Of(new FieldModel("dob", "f_birth_date", "ph_date"),
            FieldModel.Choice("blood", "f_blood_type", new ChoiceOption[]
            {
                new("", "—"), new("A+", "A+"), new("A-", "A-"), new("B+", "B+"), new("B-", "B-"),
                new("AB+", "AB+"), new("AB-", "AB-"), new("0+", "0+"), new("0-", "0-")
            })),
        FieldRow.Of(new FieldModel("allergies", "f_allergies", "", true)),
        FieldRow.Of(new FieldModel("conditions", "f_conditions", "", true)),
        FieldRow.Of(new FieldModel("medications", "f_medications", "", true)),
        FieldRow.Of(new FieldModel("contactName", "f_contact_name"),
            new FieldModel("contactPhone", "f_contact_phone")),
        FieldRow.Of(new FieldModel("notes", "f_note", "", true))
    })
    {
    }

    public override IReadOnlyList<string> Validate()
    {
        var issues = new List<string>();
        // The required message is added only when every field value is blank or whitespace, so any
        // single filled field, not only the name, satisfies it.
        if (!GetValues().Values.Any(v => !string.IsNullOrWhiteSpace(v)))
            issues.Add(Rules.T("v_required", Rules.T("f_full_name")));
        // The phone is checked only when non-blank, so an empty contact phone stays optional.
        if (Get("contactPhone").Trim().Length > 0 && !Rules.IsPhone(Get("contactPhone")))
            issues.Add(Rules.T("v_phone", Get("contactPhone")));
        return issues;
    }

    private string Compose()
    {
        // The localized title is always the first line; each later line is added only for a
        // non-blank trimmed value, in this fixed order. Example: name "Ann" and blood "A+" with
        // all else empty give three lines: title, name label ": Ann", blood label ": A+".
        var lines = new List<string> { Rules.T("em_title") };
        void Add(string labelKey, string key)
        {
            var v = Get(key).Trim();
            if (v.Length > 0) lines.Add(Rules.T(labelKey) + ": " + v);
        }
        Add("f_full_name", "name");
        Add("f_birth_date", "dob");
        Add("f_blood_type", "blood");
        Add("f_allergies", "allergies");
        Add("f_conditions", "conditions");
        Add("f_medications", "medications");
        Add("f_contact_name", "contactName");
        Add("f_contact_phone", "contactPhone");
        Add("f_note", "notes");
        return string.Join("\n", lines);
    }

    public override NdefRecord Build()
        => NdefRecord.Text(Compose(), Translator.Instance.Language);

    /// <summary>
    /// The preview is empty whenever Validate reports any issue.
    /// </summary>
    public override string PreviewText => Validate().Count == 0 ? Compose() : "";

    public override string Summary
    {
        get
        {
            var n = Get("name").Trim();
            // A name longer than 48 characters is shortened by Rules.Truncate; with no name, the
            // localized type title is shown instead.
            return n.Length > 0 ? Rules.Truncate(n, 48) : Rules.T("t_emergency");
        }
    }
}
