/*
 * Registers ContactItem under its type id and label, parsing MIME-media records through
 * ContactItem.Parse.
 */
using Nfc.Core.Ndef;
using Nfc.Core.Records;

namespace Nfc.Records;

public sealed class ContactRecordType : RecordType<ContactItem>
{
    public ContactRecordType() : base(ContactItem.TypeIdValue, "type_contact",
        ContactItem.Parse, Tnf.MimeMedia) { }
}
