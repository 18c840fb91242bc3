using Nfc.Core.Ndef;
using Nfc.Core.Records;

namespace Nfc.Records;

/// <summary>An item written as one Well-known URI record.</summary>
public abstract class UriRecordItem : RecordItem
{
    protected UriRecordItem(string typeId, string displayNameKey, IReadOnlyList<FieldRow> rows)
        : base(typeId, displayNameKey, rows) { }

    protected abstract string BuildUri();

    public override NdefRecord Build() => NdefRecord.Uri(BuildUri());

    public override string PreviewText => Validate().Count == 0 ? BuildUri() : "";

    public override string Summary =>
        PreviewText.Length > 0 ? Rules.Truncate(PreviewText, 48) : Rules.T("item_empty");
}
