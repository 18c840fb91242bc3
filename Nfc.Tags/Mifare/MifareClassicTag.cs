using Nfc.Core;
using Nfc.Core.Localization;
using Nfc.Core.Ndef;
using Nfc.Core.Reader;
using Nfc.Core.Tags;
using static Nfc.Tags.MifareClassic;

namespace Nfc.Tags;

/// <summary>
/// MIFARE Classic tag holding NDEF in the sectors its MAD names, accessed block by block through the
/// reader's pseudo-APDUs: FF 82 load key, FF 86 authenticate, FF B0 read and FF D6 write.
/// </summary>
public sealed class MifareClassicTag : INfcTag, IMemoryTag
{
    private const byte KeyTypeA = 0x60;
    private const byte KeyTypeB = 0x61;

    private readonly ITagChannel _channel;
    private readonly MifareClassicType _type;
    private List<int> _ndefSectors = [];
    // Key B from the password, once authenticated.
    private byte[]? _keyB;

    public TagInfo Info { get; private set; }

    private MifareClassicTag(ITagChannel channel, MifareClassicType type, byte[] uid)
    {
        _channel = channel;
        _type = type;
        Info = new TagInfo(uid, DisplayName(type), 0, false);
    }

    /// <summary>True when the ATR names a MIFARE Classic card.</summary>
    public static bool IsMifareClassic(ITagChannel channel) => TypeFromAtr(channel.Atr) is not null;

    public static MifareClassicTag Open(ITagChannel channel)
    {
        var tag = new MifareClassicTag(channel, TypeFromAtr(channel.Atr)!.Value, Command(channel, [0xFF, 0xCA, 0x00, 0x00, 0x00]));
        tag.RefreshState();
        return tag;
    }

    private static byte[] Command(ITagChannel channel, byte[] apdu) => Type2Tag.AcsPageIo.Command(channel, apdu);

    private int[] MadSectors => _type == MifareClassicType.Classic4K ? [0, 16] : [0];

    /// <summary>The sectors a formatted tag gives to NDEF: all but the MAD sectors.</summary>
    private List<int> DataSectors => [.. Enumerable.Range(1, SectorCount(_type) - 1).Where(s => !IsMadSector(s))];

    /// <summary>
    /// Reads the MAD and the first NDEF sector's access bits: whether the tag is formatted, and
    /// write, password, read and configuration protected.
    /// </summary>
    private void RefreshState()
    {
        _ndefSectors = ReadMad();
        bool formatted = _ndefSectors.Count > 0;
        var access = formatted ? MifareAccess.FromTrailer(_ndefSectors[0], ReadBlocks(_ndefSectors[0], TrailerBlock(_ndefSectors[0]), 1)) : null;
        var rights = access is { Valid: true } ? access.Data(0) : MifareAccess.Data(MifareAccess.DataTransport);
        Info = Info with
        {
            CapacityBytes = (formatted ? _ndefSectors : DataSectors).Sum(DataBytes),
            IsNdefFormatted = formatted,
            IsWriteProtected = rights.Write == KeyAccess.Never,
            IsPasswordProtected = rights.Write == KeyAccess.KeyB || rights.Read == KeyAccess.KeyB,
            IsReadProtected = rights.Read is KeyAccess.KeyB or KeyAccess.Never,
            IsConfigLocked = access is { Valid: true } && access.Trailer.Frozen,
        };
    }

    private List<int> ReadMad()
    {
        try
        {
            byte[] mad2 = _type == MifareClassicType.Classic4K ? ReadBlocks(16, FirstBlock(16), 3) : [];
            return ParseMad(ReadBlocks(0, 1, 2), mad2);
        }
        catch (Exception ex) when (ex is FormatException or TagAuthenticationException)
        {
            return [];
        }
    }

    private bool TryLogin(int sector, byte[] key, byte keyType)
    {
        try
        {
            Command(_channel, [0xFF, 0x82, 0x00, 0x00, 0x06, .. key]);
            Command(_channel, [0xFF, 0x86, 0x00, 0x00, 0x05, 0x01, 0x00, (byte)TrailerBlock(sector), keyType, 0x00]);
            return true;
        }
        catch (TagCommunicationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Authenticates a sector. A blank tag opens with the default key A; a formatted one is written with
    /// key B and read with its public key A, or with key B when reading needs the password.
    /// </summary>
    private void Login(int sector, bool write)
    {
        byte[] keyA = IsMadSector(sector) ? MadKeyA : NdefKeyA, keyB = _keyB ?? DefaultKey;
        List<(byte[] Key, byte Type)> tries = write
            ? [Info.IsNdefFormatted ? (keyB, KeyTypeB) : (DefaultKey, KeyTypeA)]
            : [(keyA, KeyTypeA), (DefaultKey, KeyTypeA)];
        if (!write && Info.IsReadProtected)
        {
            tries.Insert(0, (keyB, KeyTypeB));
        }
        if (!tries.Any(t => TryLogin(sector, t.Key, t.Type)))
        {
            throw new TagAuthenticationException();
        }
    }

    private byte[] ReadBlocks(int sector, int first, int count)
    {
        Login(sector, false);
        var data = new List<byte>();
        for (int block = first; block < first + count; block++)
        {
            data.AddRange(Command(_channel, [0xFF, 0xB0, 0x00, (byte)block, 0x10]));
        }
        return [.. data];
    }

    /// <summary>Writes whole blocks from <paramref name="first"/> on, the last one padded with zeros.</summary>
    private void WriteBlocks(int sector, int first, ReadOnlySpan<byte> data)
    {
        Login(sector, true);
        for (int i = 0; i * 16 < data.Length; i++)
        {
            var block = new byte[16];
            data[(i * 16)..Math.Min(data.Length, i * 16 + 16)].CopyTo(block);
            Command(_channel, [0xFF, 0xD6, 0x00, (byte)(first + i), 0x10, .. block]);
        }
    }

    /// <summary>Sets the trailers of the NDEF sectors, and of the MAD sectors with the MAD's key A and data condition.</summary>
    private void WriteTrailers(int data, int trailer, byte gpb, byte[] keyB, int madData)
    {
        foreach (int sector in _ndefSectors)
        {
            WriteBlocks(sector, TrailerBlock(sector), BuildTrailer(NdefKeyA, data, trailer, gpb, keyB));
        }
        byte madGpb = _type == MifareClassicType.Classic4K ? GpbMadV2 : GpbMadV1;
        foreach (int sector in MadSectors)
        {
            WriteBlocks(sector, TrailerBlock(sector), BuildTrailer(MadKeyA, madData, trailer, madGpb, keyB));
        }
    }

    private void EnsureWritable()
    {
        if (Info.IsWriteProtected)
        {
            throw new TagProtectedException();
        }
        if (Info.IsPasswordProtected && _keyB is null)
        {
            throw new TagPasswordRequiredException();
        }
    }

    /// <summary>Formats a blank tag: the MAD, an empty NDEF TLV, then the NFC Forum keys and access bits.</summary>
    private void EnsureFormatted()
    {
        if (Info.IsNdefFormatted)
        {
            return;
        }
        _ndefSectors = DataSectors;
        WriteBlocks(0, 1, BuildMad1(_ndefSectors));
        if (_type == MifareClassicType.Classic4K)
        {
            WriteBlocks(16, FirstBlock(16), BuildMad2(_ndefSectors));
        }
        WriteBlocks(_ndefSectors[0], FirstBlock(_ndefSectors[0]), [0x03, 0x00, 0xFE]);
        WriteTrailers(DataRwAB, TrailerKeyB, GpbNdefRw, DefaultKey, DataWriteB);
        Info = Info with { IsNdefFormatted = true };
    }

    public NdefMessage? ReadNdef()
    {
        if (Info.IsReadProtected && _keyB is null)
        {
            throw new TagPasswordRequiredException();
        }
        if (!Info.IsNdefFormatted)
        {
            return null;
        }
        var tlv = new List<byte>();
        foreach (int sector in _ndefSectors)
        {
            tlv.AddRange(ReadBlocks(sector, FirstBlock(sector), BlockCount(sector) - 1));
            if (NdefTlv.RequiredLength(tlv.ToArray()) is int required && tlv.Count >= required)
            {
                break;
            }
        }
        return NdefTlv.Unwrap(tlv.ToArray());
    }

    public void WriteNdef(NdefMessage message) => WriteStream(NdefTlv.Wrap(message));

    public void WriteUserData(ReadOnlySpan<byte> data) => WriteStream(data.Length == 0 ? [0x03, 0x00, 0xFE] : data.ToArray());

    public void EraseNdef() => WriteStream([0x03, 0x00, 0xFE]);

    public void Wipe() => WriteStream([0x03, 0x00, 0xFE, .. new byte[Info.CapacityBytes - 3]]);

    /// <summary>Writes a TLV stream over the NDEF sectors in MAD order.</summary>
    private void WriteStream(byte[] tlv)
    {
        if (tlv.Length > Info.CapacityBytes)
        {
            throw new CapacityExceededException(tlv.Length, Info.CapacityBytes);
        }
        EnsureWritable();
        EnsureFormatted();
        for (int i = 0, offset = 0; offset < tlv.Length; offset += DataBytes(_ndefSectors[i++]))
        {
            int sector = _ndefSectors[i];
            WriteBlocks(sector, FirstBlock(sector), tlv.AsSpan(offset, Math.Min(DataBytes(sector), tlv.Length - offset)));
        }
    }

    public void Authenticate(byte[] password)
    {
        var key = KeyFromPassword(password);
        if (!Info.IsPasswordProtected)
        {
            return;
        }
        if (!TryLogin(_ndefSectors[0], key, KeyTypeB))
        {
            throw new TagAuthenticationException();
        }
        _keyB = key;
    }

    /// <summary>
    /// Password protection turns the password into key B, which alone may then write (and read, for a read
    /// password); the permanent lock makes the data read-only and freezes the trailers.
    /// </summary>
    public void Protect(TagProtection protection)
    {
        if (protection.IsEmpty)
        {
            return;
        }
        var unsupported = protection.EnableCounter ? "err_cnt_unsupported"
            : protection.HasAdvancedPassword ? "err_adv_pw_unsupported"
            : protection.HasSeparateReadPassword ? "err_chip_no_separate_read_pw"
            : protection.LockConfiguration && !protection.IsPermanent ? "err_cfglock_unsupported"
            : null;
        if (unsupported is not null)
        {
            throw new TagFormatException(Translator.T(unsupported, Info.Type));
        }
        EnsureWritable();
        EnsureFormatted();
        var keyB = protection.HasPassword ? KeyFromPassword(protection.Password ?? throw new ArgumentException("Password missing.", nameof(protection))) : _keyB ?? DefaultKey;
        var (data, trailer) = protection.Kind switch
        {
            ProtectionKind.Password => (DataWriteB, TrailerKeyB),
            ProtectionKind.ReadWritePassword => (DataRwB, TrailerKeyB),
            ProtectionKind.Permanent => (DataReadOnly, TrailerFrozen),
            _ => (DataReadOnlyB, TrailerFrozen),
        };
        // read-protected data needs key B: GPB read access bits (3-2) say "not readable" too
        byte gpb = protection.ProtectRead ? (byte)(GpbNdefRo | 0x0C) : GpbNdefRo;
        WriteTrailers(data, trailer, gpb, keyB, protection.IsPermanent ? DataReadOnly : DataWriteB);
        _keyB = keyB;
        RefreshState();
    }

    public void RemovePasswordProtection()
    {
        if (!Info.IsPasswordProtected)
        {
            return;
        }
        if (Info.IsWriteProtected || Info.IsConfigLocked)
        {
            throw new TagProtectedException();
        }
        if (_keyB is null)
        {
            throw new TagPasswordRequiredException();
        }
        WriteTrailers(DataRwAB, TrailerKeyB, GpbNdefRw, DefaultKey, DataWriteB);
        _keyB = null;
        RefreshState();
    }

    public TagMemoryImage ReadMemory(IProgress<double>? progress = null) => ReadMemory(progress, null);

    /// <summary>
    /// Reads every block it can: each sector with the first dictionary keys that open it as key A and
    /// as key B. The keys found are put into the trailers, which never give key A back.
    /// </summary>
    public TagMemoryImage ReadMemory(IProgress<double>? progress, MifareKeyDictionary? dictionary)
    {
        var keys = (dictionary ?? MifareKeyDictionary.BuiltIn).Keys;
        int sectors = SectorCount(_type);
        var data = new byte[TotalBlocks(_type) * 16];
        var readable = new bool[TotalBlocks(_type)];
        var found = new List<MifareSectorKeys>();
        for (int sector = 0; sector < sectors; sector++)
        {
            byte[]? keyA = keys.FirstOrDefault(k => TryLogin(sector, k, KeyTypeA)), keyB = keys.FirstOrDefault(k => TryLogin(sector, k, KeyTypeB));
            found.Add(new MifareSectorKeys(sector, keyA, keyB));
            foreach (var (key, type) in new[] { (keyA, KeyTypeA), (keyB, KeyTypeB) })
            {
                // A refused read ends the session: log in again for the next block.
                bool session = false;
                for (int block = FirstBlock(sector); block <= TrailerBlock(sector) && key is not null; block++)
                {
                    if (readable[block] || !(session || TryLogin(sector, key, type)))
                    {
                        continue;
                    }
                    try
                    {
                        Command(_channel, [0xFF, 0xB0, 0x00, (byte)block, 0x10]).CopyTo(data, block * 16);
                        readable[block] = session = true;
                    }
                    catch (TagCommunicationException)
                    {
                        session = false;
                    }
                }
            }
            keyA?.CopyTo(data, TrailerBlock(sector) * 16);
            keyB?.CopyTo(data, TrailerBlock(sector) * 16 + 10);
            progress?.Report((sector + 1.0) / sectors);
        }
        return new TagMemoryImage
        {
            TagType = Info.Type,
            Uid = Info.Uid,
            Atr = _channel.Atr,
            UnitSize = 16,
            Data = data,
            Kinds = MemoryKinds(_type, _ndefSectors),
            Readable = readable,
            SectorKeys = found,
        };
    }
}
