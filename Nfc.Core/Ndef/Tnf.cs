namespace Nfc.Core.Ndef;

/// <summary>Type Name Field (biti 0..2 ieraksta pirmajā baitā).</summary>
public enum Tnf : byte
{
    /// <summary>
    /// Values must fit the three-bit field, so 0x07 is the highest.
    /// </summary>
    Empty        = 0x00,
    WellKnown    = 0x01,
    MimeMedia    = 0x02,
    AbsoluteUri  = 0x03,
    External     = 0x04,
    Unknown      = 0x05,
    Unchanged    = 0x06,
    Reserved     = 0x07,
}
