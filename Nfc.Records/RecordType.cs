using Nfc.Core.Localization;
using Nfc.Core.Ndef;
using Nfc.Core.Records;

namespace Nfc.Records;

/// <summary>A record type of the catalogue: makes its item and reads it back through the item's Parse.</summary>
public class RecordType<T>(string id, string displayNameKey, Func<NdefRecord, T?>? parse = null, Tnf? tnf = null)
    : IRecordType where T : RecordItem, new()
{
    public string Id => id;
    public string DisplayName => Translator.T(displayNameKey);
    public int ParseOrder { get; init; }

    public RecordItem Create() => new T();

    public bool TryParse(NdefRecord record, out RecordItem item)
    {
        item = (tnf == null || record.Tnf == tnf ? parse?.Invoke(record) : null)!;
        return item != null;
    }
}

/// <summary>Every record type the program offers; the first is the default new item.</summary>
public static class BuiltInRecordTypes
{
    public static IReadOnlyList<IRecordType> All { get; } =
    [
        new RecordType<UrlItem>(UrlItem.TypeId, "t_url", UrlItem.Parse),
        new TextRecordType(),
        new ContactRecordType(),
        new RecordType<WifiItem>(WifiItem.TypeId, "t_wifi", WifiItem.Parse),
        new RecordType<BluetoothItem>(BluetoothItem.TypeId, "t_bluetooth", BluetoothItem.Parse),
        new RecordType<LocationItem>(LocationItem.TypeId, "t_location", LocationItem.Parse),
        new RecordType<AppItem>(AppItem.TypeId, "t_app", AppItem.Parse),
        new RecordType<SearchItem>(SearchItem.TypeId, "t_search"),
        new RecordType<CustomLocationItem>(CustomLocationItem.TypeId, "t_custom_location"),
        new RecordType<StreetViewItem>(StreetViewItem.TypeId, "t_streetview"),
        new RecordType<NavigationItem>(NavigationItem.TypeId, "t_navigation"),
        new RecordType<AddressItem>(AddressItem.TypeId, "t_address"),
        new RecordType<SocialItem>(SocialItem.TypeId, "t_social"),
        new RecordType<VideoItem>(VideoItem.TypeId, "t_video"),
        new RecordType<PaymentItem>(PaymentItem.TypeId, "t_payment"),
        new RecordType<FileItem>(FileItem.TypeId, "t_file"),
        new RecordType<EmergencyItem>(EmergencyItem.TypeId, "t_emergency"),
        new RecordType<Print3dItem>(Print3dItem.TypeId, "t_print3d", Print3dItem.Parse),
        new RecordType<CustomUrlItem>(CustomUrlItem.TypeId, "t_custom_url", CustomUrlItem.Parse) { ParseOrder = 1 },
        new RecordType<CustomDataItem>(CustomDataItem.TypeId, "t_custom_data", CustomDataItem.Parse) { ParseOrder = 1 },
        new RecordType<RawItem>(RawItem.TypeId, "t_raw", RawItem.Parse) { ParseOrder = 2 },
    ];
}
