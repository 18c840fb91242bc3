namespace Nfc.Reader.Hid;

/// <summary>Czy i jak urządzenie USB nadaje się do pracy jako czytnik NFC.</summary>
public enum NfcDeviceSupport
{
    NotNfc,
    KeyboardWedge,
    SerialBridge,
    PcscReader,
}
