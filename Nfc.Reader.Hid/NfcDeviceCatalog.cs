/*
 * Classifies a USB device by how it can serve as an NFC or RFID reader, using its IDs, its name
 * strings and its HID interface flags. Classify first tries an exact vendor:product entry, then a
 * vendor-only list of PC/SC reader makers, then a keyboard-plus-keyword test. Failing all of
 * these, it reports NotNfc with an empty note. The result always carries a display name built from
 * the strings and the hex IDs.
 */
namespace Nfc.Reader.Hid;

public sealed record NfcDeviceClassification(NfcDeviceSupport Support, string Name, string Note)
{
    /// <summary>
    /// True only for keyboard-wedge devices; serial bridges, PC/SC readers and NotNfc give false.
    /// </summary>
    public bool IsUnsupportedNfcReader => Support == NfcDeviceSupport.KeyboardWedge;
}

public static class NfcDeviceCatalog
{
    /// <summary>
    /// Exact vendor/product pairs, each with a fixed support kind and note. They are checked before
    /// any other rule, so an entry here overrides the vendor and name tests.
    /// </summary>
    private static readonly Dictionary<(ushort Vid, ushort Pid), (NfcDeviceSupport Support, string Note)> Known = new()
    {
        // Chińskie czytniki RFID z klawiaturą (wpisują UID) – nie czytają pamięci taga.
        { (0xFFFF, 0x0035), (NfcDeviceSupport.KeyboardWedge, "Chiński czytnik 13,56 MHz / 125 kHz („IC Reader”, „Sycreader”, R20/R60): klawiatura HID wpisująca UID + interfejs HID vendor-defined (raporty Feature, protokół AA…BB) służący tylko do konfiguracji. Firmware nie udostępnia odczytu ani zapisu pamięci taga.") },
        { (0x08FF, 0x0009), (NfcDeviceSupport.KeyboardWedge, "Czytnik RFID w trybie klawiatury (Sycreader) – tylko UID.") },
        // Mostki USB–UART (PN532/RC522 na porcie szeregowym).
        { (0x1A86, 0x7523), (NfcDeviceSupport.SerialBridge, "CH340 (USB-UART) – często moduły PN532 / RC522; port szeregowy.") },
        { (0x1A86, 0x55D3), (NfcDeviceSupport.SerialBridge, "CH343 (USB-UART) – port szeregowy.") },
        { (0x1A86, 0x55D4), (NfcDeviceSupport.SerialBridge, "CH9102 (USB-UART) – port szeregowy.") },
        { (0x10C4, 0xEA60), (NfcDeviceSupport.SerialBridge, "Silicon Labs CP210x (USB-UART) – port szeregowy.") },
        { (0x0403, 0x6001), (NfcDeviceSupport.SerialBridge, "FTDI FT232R (USB-UART) – port szeregowy.") },
        { (0x0403, 0x6015), (NfcDeviceSupport.SerialBridge, "FTDI FT231X (USB-UART) – port szeregowy.") },
        { (0x067B, 0x2303), (NfcDeviceSupport.SerialBridge, "Prolific PL2303 (USB-UART) – port szeregowy.") },
        // Czytniki PC/SC (widoczne tylko, gdy producent zainstaluje sterownik i usługę kart).
        { (0x04CC, 0x2533), (NfcDeviceSupport.PcscReader, "NXP PN533 – czytnik NFC; w PC/SC widoczny tylko ze sterownikiem producenta.") },
        { (0x054C, 0x02E1), (NfcDeviceSupport.PcscReader, "Sony RC-S380 – w PC/SC widoczny po instalacji „NFC Port Software”.") },
        { (0x054C, 0x06C1), (NfcDeviceSupport.PcscReader, "Sony RC-S380/S – w PC/SC widoczny po instalacji „NFC Port Software”.") },
        { (0x054C, 0x06C3), (NfcDeviceSupport.PcscReader, "Sony RC-S380/P – w PC/SC widoczny po instalacji „NFC Port Software”.") },
    };

    /// <summary>
    /// Vendor IDs for which any product is reported as a PC/SC reader. The mapped name is inserted
    /// into the note.
    /// </summary>
    private static readonly Dictionary<ushort, string> PcscVendors = new()
    {
        { 0x072F, "ACS" },
        { 0x04E6, "Identiv / SCM" },
        { 0x076B, "HID Global (OMNIKEY)" },
        { 0x08E6, "Gemalto" },
        { 0x096E, "Feitian" },
        { 0x1FC9, "NXP" },
        { 0x09D8, "Elatec" },
        { 0x046A, "Cherry" },
        { 0x0C4B, "Reiner SCT" },
    };

    /// <summary>
    /// Lowercase substrings looked for in the lowercased device name. Matching is plain
    /// containment, so a word also matches inside a longer one.
    /// </summary>
    private static readonly string[] NfcWords = { "nfc", "rfid", "ic reader", "id reader", "card reader", "mifare", "13.56", "125k", "proximity" };

    public static NfcDeviceClassification Classify(ushort vendorId, ushort productId, string? manufacturer, string? product, bool hasKeyboard = false, bool hasVendorHid = false)
    {
        // Joins the non-blank manufacturer and product with a space and drops an exact repeat, so
        // two equal strings appear once. If both are blank, the result is empty.
        var identification = string.Join(" ", new[] { manufacturer, product }.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct());
        // For example, "Reader", null, 0x1A2B, 0x0005 gives "Reader (1A2B:0005)", while two blank
        // strings give "USB (1A2B:0005)".
        var name = $"{(identification.Length > 0 ? identification : "USB")} ({vendorId:X4}:{productId:X4})";

        if (Known.TryGetValue((vendorId, productId), out var known))
            return new NfcDeviceClassification(known.Support, name, known.Note);

        if (PcscVendors.TryGetValue(vendorId, out var vendor))
            return new NfcDeviceClassification(NfcDeviceSupport.PcscReader, name, $"Producent czytników PC/SC ({vendor}). Jeśli nie ma go na liście PC/SC – brak sterownika lub wyłączona usługa „Karta inteligentna”.");

        // Generyczna klawiatura HID + nazwa „NFC”/„RFID” → czytnik w trybie klawiatury.
        var lower = identification.ToLowerInvariant();
        // Needs both a keyboard interface and a keyword in the name. hasVendorHid only adds a
        // remark to the note and never changes the result, and a keyword-named device without a
        // keyboard falls through to NotNfc.
        if (hasKeyboard && NfcWords.Any(lower.Contains))
        {
            return new NfcDeviceClassification(NfcDeviceSupport.KeyboardWedge, name, $"Wygląda na czytnik RFID/NFC w trybie klawiatury (nazwa „{identification}”{(hasVendorHid ? ", dodatkowy interfejs HID vendor-defined" : "")}) – tylko UID.");
        }

        return new NfcDeviceClassification(NfcDeviceSupport.NotNfc, name, "");
    }
}
