/*
 * Builds and parses reader frames carried in HID reports: STX, a zero byte, a length, a body, an
 * XOR checksum and ETX. BuildRequest puts one frame at byte 8 of a 256-byte report. ParseResponse
 * searches a received report for the first valid frame and splits its body into a status byte and
 * data.
 */
namespace Nfc.Reader.Hid;

public static class IcReaderHidProtocol
{
    public const byte RequestReportId = 0x01;
    public const byte ResponseReportId = 0x02;
    public const byte Stx = 0xAA;
    public const byte Etx = 0xBB;

    /// <summary>
    /// Command 0x83 (get device number).
    /// </summary>
    public const byte GetDeviceNumber = 0x83;

    private const int FrameOffset = 8;
    private const int MaxDataLength = 0xC8; // 200

    /// <summary>
    /// The length field counts the command plus the payload, and the checksum XORs that length with
    /// both. report[6] holds the size of the whole frame. With no payload, for example, bytes 8 to
    /// 13 are AA 00 01 83 82 BB and report[6] is 6.
    /// </summary>
    public static byte[] BuildRequest(byte command, ReadOnlySpan<byte> data = default)
    {
        if (data.Length > MaxDataLength)
            throw new ArgumentException("Payload too long.", nameof(data));

        var report = new byte[256];
        report[0] = RequestReportId;
        report[6] = (byte)(data.Length + 6);
        var lenField = (byte)(data.Length + 1);
        report[FrameOffset + 0] = Stx;
        report[FrameOffset + 1] = 0x00;
        report[FrameOffset + 2] = lenField;
        report[FrameOffset + 3] = command;
        data.CopyTo(report.AsSpan(FrameOffset + 4));

        var checksum = (byte)(lenField ^ command);
        foreach (var b in data) checksum ^= b;
        report[FrameOffset + 4 + data.Length] = checksum;
        report[FrameOffset + 5 + data.Length] = Etx;
        return report;
    }

    public static IcReaderResponse? ParseResponse(ReadOnlySpan<byte> report)
    {
        // The scan starts at 1 to skip the report ID. A candidate that fails any check is skipped
        // and scanning goes on, and null is returned if none passes. len covers the status byte
        // plus the data, so a len of 1 gives empty Data.
        for (var start = 1; start + 4 < report.Length; start++)
        {
            if (report[start] != Stx || report[start + 1] != 0x00) continue;
            var len = report[start + 2];
            if (len == 0) continue;
            var etxIndex = start + 4 + len;
            if (etxIndex >= report.Length) continue;
            if (report[etxIndex] != Etx) continue;

            var span = report.Slice(start + 3, len);
            var checksum = len;
            foreach (var b in span) checksum ^= b;
            if (report[start + 3 + len] != checksum) continue;

            return new IcReaderResponse(span[0], span[1..].ToArray());
        }
        return null;
    }
}

public sealed record IcReaderResponse(byte Status, byte[] Data)
{
    public bool Ok => Status == 0x00;
}
