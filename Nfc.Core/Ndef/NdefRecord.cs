using System.Text;

namespace Nfc.Core.Ndef;

/// <summary>One NDEF record: TNF, type, id and payload, with the Well-known URI and Text forms.</summary>
public sealed class NdefRecord
{
	/// <summary>NFC Forum URI identifier codes 0x00..0x23 (URI RTD, table 3).</summary>
	private static readonly string[] UriPrefixes =
	{
		"", "http://www.", "https://www.", "http://", "https://", "tel:", "mailto:", "ftp://anonymous:anonymous@",
		"ftp://ftp.", "ftps://", "sftp://", "smb://", "nfs://", "ftp://", "dav://", "news:", "telnet://", "imap:",
		"rtsp://", "urn:", "pop:", "sip:", "sips:", "tftp:", "btspp://", "btl2cap://", "btgoep://", "tcpobex://",
		"irdaobex://", "file://", "urn:epc:id:", "urn:epc:tag:", "urn:epc:pat:", "urn:epc:raw:", "urn:epc:", "urn:nfc:",
	};

	public NdefRecord(Tnf tnf, byte[] type, byte[] payload, byte[]? id)
		=> (Tnf, Type, Payload, Id) = (tnf, type, payload, id ?? Array.Empty<byte>());

	public Tnf Tnf { get; }
	public byte[] Type { get; }
	public byte[] Payload { get; }
	public byte[] Id { get; }
	public string TypeAsString => Encoding.ASCII.GetString(Type);

	public static NdefRecord Mime(string mimeType, byte[] payload)
		=> new(Tnf.MimeMedia, Encoding.ASCII.GetBytes(mimeType), payload, null);

	/// <summary>Well-known "T" record, UTF-8.</summary>
	public static NdefRecord Text(string text, string language)
	{
		var lang = Encoding.ASCII.GetBytes(language);
		return new(Tnf.WellKnown, "T"u8.ToArray(), [(byte)lang.Length, .. lang, .. Encoding.UTF8.GetBytes(text)], null);
	}

	/// <summary>Well-known "U" record; the longest matching prefix becomes its identifier code.</summary>
	public static NdefRecord Uri(string uri)
	{
		int code = 0;
		for (int i = 1; i < UriPrefixes.Length; i++)
			if (uri.StartsWith(UriPrefixes[i], StringComparison.Ordinal) && UriPrefixes[i].Length > UriPrefixes[code].Length)
				code = i;
		return new(Tnf.WellKnown, "U"u8.ToArray(), [(byte)code, .. Encoding.UTF8.GetBytes(uri[UriPrefixes[code].Length..])], null);
	}

	public bool TryGetUri(out string uri)
	{
		uri = "";
		if (Tnf != Tnf.WellKnown || TypeAsString != "U" || Payload.Length == 0) return false;
		uri = (Payload[0] < UriPrefixes.Length ? UriPrefixes[Payload[0]] : "") + Encoding.UTF8.GetString(Payload, 1, Payload.Length - 1);
		return true;
	}

	public bool TryGetText(out string text, out string language)
	{
		text = language = "";
		if (Tnf != Tnf.WellKnown || TypeAsString != "T" || Payload.Length == 0) return false;
		int langLen = Payload[0] & 0x3F;
		if (1 + langLen > Payload.Length) return false;
		language = Encoding.ASCII.GetString(Payload, 1, langLen);
		var encoding = (Payload[0] & 0x80) != 0 ? Encoding.BigEndianUnicode : Encoding.UTF8;
		text = encoding.GetString(Payload, 1 + langLen, Payload.Length - 1 - langLen);
		return true;
	}
}
