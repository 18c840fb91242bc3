namespace Nfc.Core.Ndef;

/// <summary>
/// The NDEF TLV data area of ISO/IEC 14443-3 Type A tags (the tag/T2T data area):
/// a Null TLV (0x00), an NDEF TLV (0x03, length, value), and a Terminator TLV (0xFE).
/// </summary>
public static class NdefTlv
{
	private const byte Null = 0x00;
	private const byte NdefTag = 0x03;
	private const byte Terminator = 0xFE;

	/// <summary>Wraps an NDEF message in an NDEF TLV followed by a terminator TLV.</summary>
	public static byte[] Wrap(NdefMessage message)
	{
		byte[] value = message.ToBytes();

		var bytes = new List<byte> { NdefTag };
		// A length below 0xFF takes one byte. Otherwise 0xFF marks a 16-bit big-endian length, so
		// 300 bytes become FF 01 2C.
		if (value.Length < 0xFF)
			bytes.Add((byte)value.Length);
		else
		{
			bytes.Add(0xFF);
			bytes.Add((byte)(value.Length >> 8));
			bytes.Add((byte)value.Length);
		}
		bytes.AddRange(value);
		bytes.Add(Terminator);

		return bytes.ToArray();
	}

	/// <summary>
	/// Copies data into a buffer padded with zero bytes to a whole number of 4-byte pages,
	/// ready to write.
	/// </summary>
	public static byte[] PadToPages(byte[] data)
	{
		// Rounds up to whole pages. For example, 13 bytes become a 16-byte buffer.
		var buffer = new byte[(data.Length + 3) / 4 * 4];
		data.CopyTo(buffer, 0);
		return buffer;
	}

	/// <summary>
	/// Extracts the NDEF message of a tag's TLV data area: null if stream ends,
	/// terminator, or NDEF length 0 is found first; throws if the NDEF TLV is truncated.
	/// </summary>
	public static NdefMessage? Unwrap(ReadOnlySpan<byte> area)
	{
		int pos = 0;
		while (pos < area.Length)
		{
			byte tag = area[pos++];
			switch (tag)
			{
				case Null:
					// Null TLVs are single bytes with no length field.
					continue;

				case Terminator:
					return null;

				default:
					if (pos >= area.Length)
						throw new FormatException("Truncated TLV.");

					int length;
					if (area[pos] == 0xFF)
					{
						if (pos + 3 > area.Length)
							throw new FormatException("Truncated TLV.");
						length = (area[pos + 1] << 8) | area[pos + 2];
						pos += 3;
					}
					else
						length = area[pos++];

					if (pos + length > area.Length)
						throw new FormatException("The TLV extends beyond the data.");

					if (tag == NdefTag)
						return length == 0 ? null : NdefMessage.Parse(area.Slice(pos, length));

					// Other TLVs are skipped by their length.
					pos += length;
					break;
			}
		}

		return null;
	}

	/// <summary>
	/// Complete length of the NDEF TLV (tag, length and value bytes) at the start of a
	/// tag's TLV data area, or null when more data — or the length field — needs reading.
	/// Zero when the area holds no NDEF message.
	/// </summary>
	public static int? RequiredLength(ReadOnlySpan<byte> area)
	{
		int pos = 0;
		while (pos < area.Length)
		{
			byte tag = area[pos++];
			switch (tag)
			{
				case Null:
					continue;

				case Terminator:
					return 0;

				default:
					if (pos >= area.Length)
						return null;

					int length;
					if (area[pos] == 0xFF)
					{
						if (pos + 3 > area.Length)
							return null;
						length = (area[pos + 1] << 8) | area[pos + 2];
						pos += 3;
					}
					else
						length = area[pos++];

					if (tag == NdefTag)
						return length == 0 ? 0 : pos + length;

					// If a skipped TLV reaches past the area, the loop ends with null, meaning
					// more data must be read.
					pos += length;
					break;
			}
		}

		return null;
	}

	/// <summary>
	/// Measures the stream of TLVs at the start of the buffer: through its terminator TLV
	/// when present, else to the end of the last complete ("meaningful") TLV — a truncated
	/// trailing TLV (e.g. a bare 0x03 at the final byte) is not counted. The remaining
	/// bytes are padding a write may overwrite.
	/// </summary>
	public static int StreamLength(ReadOnlySpan<byte> area)
	{
		int meaningful = 0;
		int pos = 0;

		while (pos < area.Length)
		{
			byte tag = area[pos++];
			if (tag == Null)
				continue;
			if (tag == Terminator)
				return pos;

			if (pos >= area.Length)
				break;

			int length;
			if (area[pos] == 0xFF)
			{
				if (pos + 3 > area.Length)
					break;
				length = (area[pos + 1] << 8) | area[pos + 2];
				pos += 3;
			}
			else
				length = area[pos++];

			if (pos + length > area.Length)
				break;

			pos += length;
			// This advances only after a complete TLV. Trailing Null bytes are counted only when a
			// terminator follows them.
			meaningful = pos;
		}

		return meaningful;
	}
}
