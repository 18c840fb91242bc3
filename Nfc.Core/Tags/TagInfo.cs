namespace Nfc.Core.Tags;

/// <summary>
/// Information about a detected NFC tag.
/// </summary>
public sealed record TagInfo(
   byte[] Uid,
   string Type,
   int CapacityBytes,
   bool IsWriteProtected,
   bool IsPasswordProtected = false,
   ChipInfo? Chip = null,
   /// <summary>
   /// Whether the tag carries an NDEF container.
   /// </summary>
   bool IsNdefFormatted = true,
   /// <summary>
   /// Whether the tag is read-protected and requires a password to read.
   /// </summary>
   bool IsReadProtected = false,
   /// <summary>
   /// Whether the tag's configuration is locked.
   /// </summary>
   bool IsConfigLocked = false )
{
   /// <summary>Returns the UID as a hexadecimal string.</summary>
   public string UidHex => Convert.ToHexString( Uid );
}

/// <summary>
/// Information about a detected chip.
/// </summary>
public sealed record ChipInfo(
   string Name,
   string Version,
   TagFeatures Features,
   byte[]? Signature = null,
   SignatureStatus SignatureStatus = SignatureStatus.NotSupported,
   int? Counter = null,
   /// <summary>Whether the event counter is enabled.</summary>
   bool CounterEnabled = false,
   /// <summary>Whether the event counter is password protected.</summary>
   bool CounterPasswordProtected = false )
{
   /// <summary>
   /// Returns whether the chip supports the specified feature.
   /// </summary>
   /// <param name="f">The feature to check.</param>
   public bool Supports( TagFeatures f ) => ( Features & f ) == f;

   /// <summary>Returns the signature as a hexadecimal string, or null if no signature.</summary>
   public string? SignatureHex => Signature is { Length: > 0 }
      ? Convert.ToHexString( Signature )
      : null;
}

/// <summary>
/// Configuration of a chip's ASCII mirror — the values the tag reflects into the
/// message bytes, starting at <see cref="Offset"/>.
/// </summary>
public sealed record TagMirror( MirrorMode Mode, int Offset )
{
   /// <summary>Bytes per mirror run for this mode.</summary>
   public int Length => LengthOf( Mode );
   /// <summary>Character used to fill placeholder mirror runs.</summary>
   public const char Filler = '0';

   /// <summary>Mirror run length for the given <see cref="MirrorMode"/>.</summary>
   public static int LengthOf( MirrorMode mode ) => mode switch
   {
      MirrorMode.Uid => 14,
      MirrorMode.Counter => 6,
      MirrorMode.UidAndCounter => 21,
      _ => 0,
   };

   /// <summary>Placeholder string for the given mode (<see cref="Filler"/> repeated).</summary>
   public static string Placeholder( MirrorMode mode ) => new( Filler, LengthOf( mode ) );
   /// <summary>Whether the counter is part of the mirror set.</summary>
   public bool IncludesCounter => Mode is MirrorMode.Counter or MirrorMode.UidAndCounter;
}
