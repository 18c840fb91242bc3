using Nfc.Core;
using Nfc.Core.Diagnostics;
using Nfc.Core.Signals;
using Nfc.Reader.Hid;
using Nfc.Reader.Pcsc;

namespace NfcTagCreatorStudio.Tests;

/// <summary>The reader over the simulated ACS reader of stubs/PCSC: every test gets its own PCSC_SIM_DIR.
/// Tests that use the simulated reader share the "SimReader" collection, so they never run in parallel.</summary>
[Collection("SimReader")]
public class ReaderTests
{
    private readonly string _dir = Directory.CreateTempSubdirectory("pcsc-sim").FullName;

    public ReaderTests() => Environment.SetEnvironmentVariable("PCSC_SIM_DIR", _dir);

    private void PlaceBlankTag() => File.WriteAllBytes(Path.Combine(_dir, "tag.ntag215"), []);

    [Fact]
    public void ListsTheSimulatedReaderAndPicksItAsDefault()
    {
        var name = Assert.Single(PcscReader.ListReaders());
        using (var reader = new PcscReader())
        {
            Assert.Equal(name, reader.Name);
        }
        Environment.SetEnvironmentVariable("PCSC_SIM_DIR", null);
        Assert.Empty(PcscReader.ListReaders());
        Assert.Throws<NfcException>(() => new PcscReader());
    }

    [Fact]
    public async Task WaitsForATagAndForItsRemoval()
    {
        using var reader = new PcscReader();
        var arrival = reader.WaitForTagAsync();
        await Task.Delay(400);
        Assert.False(arrival.IsCompleted);
        PlaceBlankTag();
        using (var channel = await arrival.WaitAsync(TimeSpan.FromSeconds(5)))
        {
            var uid = channel.Transmit([0xFF, 0xCA, 0x00, 0x00, 0x00]);
            Assert.Equal([0x04], uid[..1]);
            Assert.Equal([0x90, 0x00], uid[^2..]);
        }
        var removal = reader.WaitForRemovalAsync();
        await Task.Delay(400);
        Assert.False(removal.IsCompleted);
        File.Delete(Path.Combine(_dir, "tag.ntag215"));
        await removal.WaitAsync(TimeSpan.FromSeconds(5));
    }

    [Fact]
    public async Task ExchangesLandInTheApduLogWithThePasswordMasked()
    {
        PlaceBlankTag();
        var log = new ApduLog();
        using (var reader = new PcscReader(null, log))
        using (var channel = await reader.WaitForTagAsync())
        {
            Assert.Equal([0xE1, 0x10, 0x3E, 0x00, 0x90, 0x00], channel.Transmit([0xFF, 0xB0, 0x00, 0x03, 0x04]));
            Assert.Equal([0x00], channel.Raw.Transceive([0x1B, 0x12, 0x34, 0x56, 0x78])); // NAK: wrong password
        }
        var entries = log.Snapshot();
        Assert.Contains(entries, e => e.Kind == ApduKind.Apdu && e.TxHex == "FFB0000304" && e.StatusWord == "9000");
        Assert.Contains(entries, e => e.Kind == ApduKind.Raw && e.TxHex == "1B********" && e.RxHex == "00");
    }

    [Fact]
    public void SignalsSuccessWithTheAcsBuzzer()
    {
        AcsReaderSignal.TryCreate(PcscReader.ListReaders()[0])!.Signal(SignalKind.Success);
        Assert.Contains(ApduLog.Shared.Snapshot(), e => e.Kind == ApduKind.Escape && e.TxHex == "E000002803080802" && e.RxHex.StartsWith("E1"));
    }

    [Fact]
    public void DiagnosticsReportProbesReaderAndTag()
    {
        PlaceBlankTag();
        var report = ReaderDiagnostics.BuildSupportReport("1.0", "demo", PcscReader.ListReaders()[0]);
        Assert.Contains("WYBRANY, DOMYŚLNY, BUZZER-SIGNAL", report);
        Assert.Contains("0004040201001103", report); // GET_VERSION of an NTAG215 through the transparent session
    }

    [Theory]
    [InlineData(0xFFFF, 0x0035, null, false, NfcDeviceSupport.KeyboardWedge)]
    [InlineData(0x1234, 0x5678, "USB RFID Reader", true, NfcDeviceSupport.KeyboardWedge)]
    [InlineData(0x1234, 0x5678, "USB RFID Reader", false, NfcDeviceSupport.NotNfc)]
    [InlineData(0x1A86, 0x7523, null, false, NfcDeviceSupport.SerialBridge)]
    [InlineData(0x072F, 0x2200, "ACR122U", false, NfcDeviceSupport.PcscReader)]
    public void CatalogClassifiesUsbDevices(int vid, int pid, string? product, bool keyboard, NfcDeviceSupport expected) =>
        Assert.Equal(expected, NfcDeviceCatalog.Classify((ushort)vid, (ushort)pid, null, product, keyboard).Support);

    [Fact]
    public void IcReaderProtocolFramesAndParsesReplies()
    {
        var request = IcReaderHidProtocol.BuildRequest(IcReaderHidProtocol.GetDeviceNumber);
        Assert.Equal([0x01, 0xAA, 0x00, 0x01, 0x83, 0x82, 0xBB], [request[0], .. request[8..14]]);
        var reply = new byte[32];
        reply[0] = IcReaderHidProtocol.ResponseReportId;
        new byte[] { 0xAA, 0x00, 0x03, 0x00, 0x12, 0x34, 0x03 ^ 0x12 ^ 0x34, 0xBB }.CopyTo(reply, 8);
        Assert.Equal([0x12, 0x34], IcReaderHidProtocol.ParseResponse(reply)!.Data);
        reply[14] ^= 0xFF; // broken checksum
        Assert.Null(IcReaderHidProtocol.ParseResponse(reply));
    }
}
