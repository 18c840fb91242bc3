using HidSharp;

namespace Nfc.Reader.Hid;

/// <summary>
/// Spis urządzeń USB z systemu operacyjnego (sysfs na Linuksie), każde sklasyfikowane przez
/// <see cref="NfcDeviceCatalog"/>, oraz sonda czytnika „IC Reader” FFFF:0035. Nigdy nie rzuca wyjątku.
/// </summary>
public static class UsbInventory
{
    private const string SysfsDevices = "/sys/bus/usb/devices";

    public static IReadOnlyList<UsbDeviceSummary> Enumerate()
    {
        try
        {
            return OperatingSystem.IsLinux() && Directory.Exists(SysfsDevices)
                ? Directory.GetDirectories(SysfsDevices).Where(d => File.Exists(Path.Combine(d, "idVendor"))).Select(Describe).OfType<UsbDeviceSummary>().ToList()
                : [];
        }
        catch (Exception)
        {
            return [];
        }
    }

    /// <summary>Podłączone czytniki NFC, których program nie obsługuje (np. czytniki UID w trybie klawiatury).</summary>
    public static IReadOnlyList<UsbDeviceSummary> FindUnsupportedNfcReaders() =>
        Enumerate().Where(d => d.Classification.IsUnsupportedNfcReader).ToList();

    private static UsbDeviceSummary? Describe(string dir)
    {
        static string? Read(string dir, string name) =>
            File.Exists(Path.Combine(dir, name)) ? File.ReadAllText(Path.Combine(dir, name)).Trim() : null;
        try
        {
            var vid = Convert.ToUInt16(Read(dir, "idVendor"), 16);
            var pid = Convert.ToUInt16(Read(dir, "idProduct"), 16);
            var (manufacturer, product) = (Read(dir, "manufacturer"), Read(dir, "product"));
            // Interfejsy to podkatalogi „<urządzenie>:<konfiguracja>.<interfejs>”.
            var interfaces = Directory.GetDirectories(dir, Path.GetFileName(dir) + ":*")
                .Select(i => (Read(i, "bInterfaceClass"), Read(i, "bInterfaceProtocol")) switch
                {
                    ("03", "01") => "HID klawiatura",
                    ("03", "02") => "HID mysz",
                    ("03", _) => "HID",
                    ("0b", _) => "CCID (karta inteligentna)",
                    ("02" or "0a", _) => "CDC (port szeregowy)",
                    ("ff", _) => "vendor-specific",
                    (var cls, _) => $"klasa {cls}",
                })
                .ToList();
            return new UsbDeviceSummary(vid, pid, manufacturer, product, Read(dir, "serial"), interfaces,
                NfcDeviceCatalog.Classify(vid, pid, manufacturer, product, interfaces.Contains("HID klawiatura"), interfaces.Contains("HID")));
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Pyta czytnik FFFF:0035 o numer urządzenia (raporty HID Feature, protokół AA…BB); null, gdy go nie ma.</summary>
    public static string? ProbeIcReader()
    {
        HidDevice? device = null;
        try
        {
            device = DeviceList.Local.GetHidDevices(0xFFFF, 0x0035).FirstOrDefault(d => d.GetMaxFeatureReportLength() > 0);
            if (device is null)
            {
                return null;
            }
            if (!device.TryOpen(out var stream))
            {
                return "brak dostępu do urządzenia";
            }
            using (stream)
            {
                var length = device.GetMaxFeatureReportLength();
                var request = IcReaderHidProtocol.BuildRequest(IcReaderHidProtocol.GetDeviceNumber);
                Array.Resize(ref request, length);
                stream.SetFeature(request);
                var reply = new byte[length];
                reply[0] = IcReaderHidProtocol.ResponseReportId;
                stream.GetFeature(reply);
                return IcReaderHidProtocol.ParseResponse(reply) is not { } response ? "brak poprawnej odpowiedzi"
                    : response.Ok ? $"numer urządzenia {Convert.ToHexString(response.Data)}"
                    : $"status błędu 0x{response.Status:X2}";
            }
        }
        catch (Exception ex)
        {
            return device is null ? null : "błąd: " + ex.Message;
        }
    }
}
