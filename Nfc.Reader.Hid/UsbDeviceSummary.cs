/*
 * Holds one USB device's IDs, strings, interface list and catalog classification, plus its VID:PID
 * text.
 */
namespace Nfc.Reader.Hid;

public sealed record UsbDeviceSummary(
    ushort VendorId,
    ushort ProductId,
    string? Manufacturer,
    string? Product,
    string? SerialNumber,
    IReadOnlyList<string> Interfaces,
    NfcDeviceClassification Classification)
{
    public string VidPid => $"{VendorId:X4}:{ProductId:X4}";
}
