/*
 * Encodes and decodes NDEF messages. ToBytes writes each record with a header byte that sets MB on
 * the first record and ME on the last. It uses a one-byte payload length below 256 bytes and four
 * big-endian bytes otherwise, and ByteLength predicts the same size. Parse reads record by record
 * until a header carries ME. It checks every length against the remaining data before slicing, and
 * ignores any bytes after the last record.
 */
namespace Nfc.Core.Ndef;

/// <summary>
/// An NDEF message: an ordered, non-empty list of records — the payload of an NDEF TLV
/// or of an NFC Forum type's NDEF file.
/// </summary>
public sealed class NdefMessage
{
	private const byte MB = 0x80;
	private const byte ME = 0x40;
	private const byte CF = 0x20;
	private const byte SR = 0x10;
	private const byte IL = 0x08;
	private const byte TnfMask = 0x07;

	public IReadOnlyList<NdefRecord> Records { get; }

	public NdefMessage(IEnumerable<NdefRecord> records) => Records = records.ToList();

	public NdefMessage(params NdefRecord[] records) : this((IEnumerable<NdefRecord>)records) { }

	/// <summary>Encoded length in bytes.</summary>
	public int ByteLength => Records.Sum(RecordLength);

	/// <summary>
	/// A record with a 1-byte type, no id and a 10-byte payload takes 2 + 1 + 0 + 1 + 0 + 10 = 14
	/// bytes. A 300-byte payload uses the 4-byte length instead.
	/// </summary>
	private static int RecordLength(NdefRecord r) =>
		2                                          // header flags + type length
		+ (r.Payload.Length < 256 ? 1 : 4)         // payload length
		+ (r.Id.Length > 0 ? 1 : 0)                // id length
		+ r.Type.Length + r.Id.Length + r.Payload.Length;

	/// <summary>Byte-exact NDEF encoding of the message.</summary>
	public byte[] ToBytes()
	{
		// An empty record list encodes to an empty array, with no header at all.
		if (Records.Count == 0)
			return Array.Empty<byte>();

		var output = new List<byte>(ByteLength);
		for (int i = 0; i < Records.Count; i++)
		{
			NdefRecord r = Records[i];
			bool shortRecord = r.Payload.Length < 256;

			// A lone record gets both MB and ME. With TNF 1, a short payload and no id, the header
			// is 0x80 | 0x40 | 0x10 | 0x01 = 0xD1.
			byte header = (byte)(
				(i == 0 ? MB : 0) |
				(i == Records.Count - 1 ? ME : 0) |
				(shortRecord ? SR : 0) |
				(r.Id.Length > 0 ? IL : 0) |
				((byte)r.Tnf & TnfMask));

			output.Add(header);
			output.Add((byte)r.Type.Length);

			if (shortRecord)
				output.Add((byte)r.Payload.Length);
			else
			{
				uint len = (uint)r.Payload.Length;
				// The length is written big-endian, so 300 becomes 00 00 01 2C.
				output.AddRange(new[] { (byte)(len >> 24), (byte)(len >> 16), (byte)(len >> 8), (byte)len });
			}

			if (r.Id.Length > 0)
				output.Add((byte)r.Id.Length);

			output.AddRange(r.Type);
			output.AddRange(r.Id);
			output.AddRange(r.Payload);
		}

		return output.ToArray();
	}

	/// <summary>Parses NDEF message bytes (e.g. an NDEF TLV's value) into records.</summary>
	public static NdefMessage Parse(ReadOnlySpan<byte> data)
	{
		var records = new List<NdefRecord>();
		int pos = 0;
		bool first = true;

		byte header;
		do
		{
			if (pos >= data.Length)
				throw new FormatException("Unexpected end of NDEF data.");

			header = data[pos++];
			// Only the first record may carry MB. Any later MB is rejected below.
			if (first && (header & MB) == 0)
				throw new FormatException("The first record has no MB flag.");
			if (!first && (header & MB) != 0)
				throw new FormatException("MB flag in the middle of the message.");
			if ((header & CF) != 0)
				throw new NotSupportedException("Chunked records are not supported.");
			first = false;

			if (pos + 1 > data.Length)
				throw new FormatException("Truncated record header.");
			int typeLen = data[pos++];

			uint payloadLen;
			if ((header & SR) != 0)
			{
				if (pos + 1 > data.Length)
					throw new FormatException("Truncated record header.");
				payloadLen = data[pos++];
			}
			else
			{
				if (pos + 4 > data.Length)
					throw new FormatException("Truncated record header.");
				payloadLen = ((uint)data[pos] << 24) | ((uint)data[pos + 1] << 16) | ((uint)data[pos + 2] << 8) | data[pos + 3];
				pos += 4;
			}

			int idLen = 0;
			if ((header & IL) != 0)
			{
				if (pos + 1 > data.Length)
					throw new FormatException("Truncated record header.");
				idLen = data[pos++];
			}

			// The sum is computed in long, so a 4-byte payload length near uint.MaxValue cannot
			// overflow int and slip past this check.
			if (pos + typeLen + idLen + (long)payloadLen > data.Length)
				throw new FormatException("The record extends beyond the data.");

			byte[] type = data.Slice(pos, typeLen).ToArray(); pos += typeLen;
			byte[] id = data.Slice(pos, idLen).ToArray(); pos += idLen;
			byte[] payload = data.Slice(pos, (int)payloadLen).ToArray(); pos += (int)payloadLen;

			// The TNF comes from the header's low three bits. The type, id and payload are fresh
			// copies, so they do not depend on the input span.
			records.Add(new NdefRecord((Tnf)(header & TnfMask), type, payload, id));
		} while ((header & ME) == 0);

		return new NdefMessage(records);
	}
}
