// Part of the pcsc-sharp stand-in: a simulated ACS contactless reader (no hardware). It exists while the environment
// variable PCSC_SIM_DIR names a folder; the first file *.ntag215 or *.mfc1k there (by name) is the tag in its field.
// The file is the tag's memory: NTAG215 = 135 pages of 4 bytes, then the NFC counter (3 bytes, LSB first), the failed
// PWD_AUTH count (1) and the originality signature (32); MIFARE Classic 1K = 64 blocks of 16 bytes. An empty file
// becomes a factory-blank tag with a random UID starting 04; every write lands in the file at once.
using System.Buffers.Binary;
using PCSC.Exceptions;

namespace PCSC;

internal static class SimReader
{
    public const string Name = "ACS ACR1552 1S CL Reader PICC 00 00";
    public static readonly object Gate = new();
    /// <summary>The reader's volatile MIFARE key slots (FF 82).</summary>
    public static readonly byte[]?[] Keys = new byte[]?[2];
    public static int Changes;
    private static SimTag? _tag;

    private static string? Dir => Environment.GetEnvironmentVariable("PCSC_SIM_DIR") is { Length: > 0 } d && Directory.Exists(d) ? d : null;

    public static bool Exists => Dir != null;

    /// <summary>SCARD_CTL_CODE(3500).</summary>
    public static nint EscapeCode => OperatingSystem.IsWindows() ? 0x310000 | 3500 << 2 : 0x42000000 + 3500;

    public static void Check(string readerName)
    {
        if (!Exists || readerName != Name) throw new PCSCException(SCardError.UnknownReader);
    }

    /// <summary>The tag now in the field, its memory fresh from its file; a new tag (file or UID) starts powered up anew.</summary>
    public static SimTag? Current()
    {
        var path = Dir is { } dir
            ? Directory.EnumerateFiles(dir).Where(f => f.EndsWith(".ntag215") || f.EndsWith(".mfc1k")).Order(StringComparer.Ordinal).FirstOrDefault()
            : null;
        byte[]? mem = null;
        try { mem = path is null ? null : File.ReadAllBytes(path); } catch (IOException) { }
        if (path is null || mem is null)
        {
            if (_tag != null) Changes++;
            return _tag = null;
        }
        bool classic = path.EndsWith(".mfc1k");
        if (mem.Length == 0) File.WriteAllBytes(path, mem = SimTag.Blank(classic));
        Array.Resize(ref mem, Math.Max(mem.Length, classic ? 1024 : SimTag.NtagSize));
        var tag = new SimTag(path, classic, mem);
        if (_tag?.Path == path && _tag.Uid.AsSpan().SequenceEqual(tag.Uid)) _tag.Mem = mem;
        else { _tag = tag; Changes++; }
        return _tag;
    }
}

/// <summary>An NTAG215 or MIFARE Classic 1K as the reader reaches it: pseudo-APDUs and the transparent session (FF C2).</summary>
internal sealed class SimTag(string path, bool classic, byte[] mem)
{
    private const int Pages = 135, DynLock = 130, Cfg0 = 131, Cfg1 = 132, Pwd = 133, Pack = 134;
    private const int CntAt = Pages * 4, FailAt = CntAt + 3, SigAt = FailAt + 1;
    public const int NtagSize = SigAt + 32;
    // MIFARE access rights per 3-bit condition C1C2C3; bit 0 = key A, bit 1 = key B.
    private static readonly byte[] DataRead = [3, 3, 3, 2, 3, 2, 3, 0], DataWrite = [3, 0, 0, 2, 2, 0, 2, 0];
    private static readonly byte[] TrailerKeysWrite = [1, 1, 0, 2, 2, 0, 0, 0], AccessRead = [1, 1, 1, 3, 3, 3, 3, 3], AccessWrite = [0, 1, 0, 2, 0, 2, 0, 0], KeyBRead = [1, 1, 1, 0, 0, 0, 0, 0];
    private static readonly byte[] Unsupported = new byte[0];

    public readonly string Path = path;
    public byte[] Mem = mem;
    private bool _session, _halted, _authed, _counted, _keyB;
    private int _sector = -1;

    public byte[] Uid => classic ? Mem[..4] : [.. Mem[..3], .. Mem[4..8]];

    /// <summary>PC/SC part 3 ATR: ISO 14443 A part 3, card name 0001 (Classic 1K) or 0003 (Ultralight / NTAG).</summary>
    public byte[] Atr
    {
        get
        {
            byte[] atr = [0x3B, 0x8F, 0x80, 0x01, 0x80, 0x4F, 0x0C, 0xA0, 0x00, 0x00, 0x03, 0x06, 0x03, 0x00, (byte)(classic ? 0x01 : 0x03), 0, 0, 0, 0, 0];
            for (int i = 1; i < atr.Length - 1; i++) atr[^1] ^= atr[i];
            return atr;
        }
    }

    public static byte[] Blank(bool classic)
    {
        var m = new byte[classic ? 1024 : NtagSize];
        Random.Shared.NextBytes(m.AsSpan(0, classic ? 16 : 7));
        m[0] = 0x04;
        if (classic)
        {
            m[4] = (byte)(m[0] ^ m[1] ^ m[2] ^ m[3]);
            m[5] = 0x08; m[6] = 0x04; m[7] = 0x00;
            for (int o = 48; o < 1024; o += 64) new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x07, 0x80, 0x69, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF }.CopyTo(m.AsSpan(o));
            return m;
        }
        byte[] u = m[..7];
        new byte[] { u[0], u[1], u[2], (byte)(0x88 ^ u[0] ^ u[1] ^ u[2]), u[3], u[4], u[5], u[6], (byte)(u[3] ^ u[4] ^ u[5] ^ u[6]), 0x48, 0x00, 0x00,
            0xE1, 0x10, 0x3E, 0x00, 0x03, 0x00, 0xFE, 0x00 }.CopyTo(m.AsSpan());
        new byte[] { 0x00, 0x00, 0x00, 0xBD, 0x04, 0x00, 0x00, 0xFF, 0x00, 0x05, 0x00, 0x00, 0xFF, 0xFF, 0xFF, 0xFF }.CopyTo(m.AsSpan(DynLock * 4));
        Random.Shared.NextBytes(m.AsSpan(SigAt, 32));
        return m;
    }

    /// <summary>The field is reset: authentication, transparent session and the once-per-field counter step start over.</summary>
    public void PowerOn()
    {
        _session = _halted = _authed = _counted = false;
        _sector = -1;
    }

    /// <summary>A new connection: the reader activates anew a tag that fell silent after a NAK.</summary>
    public void Select()
    {
        if (_halted) PowerOn();
    }

    private void Save() => File.WriteAllBytes(Path, Mem);

    public byte[] Apdu(byte[] a)
    {
        if (a is [0xFF, 0xC2, ..]) return Transparent(a);
        var data = a switch
        {
            [0xFF, 0xCA, 0x00, 0x00, ..] => Uid,
            [0xFF, 0xB0, 0x00, var at, var le] when le is > 0 and <= 16 => classic
                ? ReadBlock(at) is { } block ? block[..le] : Deauth()
                : !_halted && Read(at) is { } pages ? pages[..le] : Halt(),
            [0xFF, 0xD6, 0x00, var at, var lc, .. var d] when d.Length == lc => classic
                ? lc == 16 && WriteBlock(at, d) ? [] : Deauth()
                : lc == 4 && !_halted && Write(at, d) ? [] : Halt(),
            [0xFF, 0x82, 0x00, var slot, 0x06, .. var key] when slot < 2 && key.Length == 6 => (SimReader.Keys[slot] = key)[..0], // the key is kept; the reply is 90 00 only
            [0xFF, 0x86, 0x00, 0x00, 0x05, 0x01, 0x00, var block, var type, var slot] => Authenticate(block, type, slot) ? [] : null,
            _ => Unsupported,
        };
        return data == Unsupported ? [0x6A, 0x81] : data is null ? [0x63, 0x00] : [.. data, 0x90, 0x00];
    }

    private byte[]? Halt()
    {
        _halted = true;
        return null;
    }

    private byte[]? Deauth()
    {
        _sector = -1;
        return null;
    }

    /// <summary>ACS transparent session: TLV replies C0 (status) and 97 (tag data); a tag that stays silent costs the 5F 46 timer.</summary>
    private byte[] Transparent(byte[] a)
    {
        byte[] ok = [0xC0, 0x03, 0x00, 0x90, 0x00, 0x90, 0x00];
        switch (a)
        {
            case [_, _, 0x00, 0x00, _, 0x81 or 0x82, ..]:
                _session = a[5] == 0x81;
                return ok;
            case [_, _, 0x00, 0x02, ..] when _session:
                return ok;
            case [_, _, 0x00, 0x01, var lc, ..] when _session && a.Length >= 5 + lc:
                uint timer = 0;
                byte[] command = [];
                for (int i = 5; i + 1 < 5 + lc;)
                {
                    if (a[i] == 0x5F)
                    {
                        if (a[i + 1] == 0x46) timer = BinaryPrimitives.ReadUInt32LittleEndian(a.AsSpan(i + 3));
                        i += 3 + a[i + 2];
                        continue;
                    }
                    if (a[i] == 0x95) command = a[(i + 2)..(i + 2 + a[i + 1])];
                    i += 2 + a[i + 1];
                }
                if (Raw(command) is { } answer) return [0xC0, 0x03, 0x00, 0x90, 0x00, 0x97, (byte)answer.Length, .. answer, 0x90, 0x00];
                Thread.Sleep(TimeSpan.FromMicroseconds(timer));
                return [0xC0, 0x03, 0x01, 0x64, 0x01, 0x90, 0x00];
        }
        return [0x6A, 0x81];
    }

    /// <summary>A native NTAG215 command: its answer, a 4-bit NAK (00) after which the tag stays silent until reset, or null for silence.</summary>
    private byte[]? Raw(byte[] c)
    {
        if (classic || _halted) return null;
        var answer = c switch
        {
            [0x60] => [0x00, 0x04, 0x04, 0x02, 0x01, 0x00, 0x11, 0x03],
            [0x30, var page] => Read(page),
            [0xA2, var page, .. var d] when d.Length == 4 => Write(page, d) ? [0x0A] : null,
            [0x1B, .. var pwd] when pwd.Length == 4 => PwdAuth(pwd),
            [0x39, 0x02] => (Access & 0x18) == 0x18 && !_authed ? null : Mem[CntAt..FailAt],
            [0x3C, 0x00] => Mem[SigAt..NtagSize],
            _ => null,
        };
        return answer ?? Halt() ?? [0x00];
    }

    private byte Access => Mem[Cfg1 * 4];
    private byte Auth0 => Mem[Cfg0 * 4 + 3];
    private int Counter => Mem[CntAt] | Mem[CntAt + 1] << 8 | Mem[CntAt + 2] << 16;

    /// <summary>READ: four pages from <paramref name="page"/>, rolling over at the end; PWD and PACK read as zeros, the mirror
    /// (UID / NFC counter as ASCII hex) is laid over the data; the first read in a field steps the counter when NFC_CNT_EN is set.</summary>
    private byte[]? Read(int page)
    {
        int[] pages = [.. Enumerable.Range(page, 4).Select(p => p % Pages)];
        if (page >= Pages || (Access & 0x80) != 0 && !_authed && pages.Any(p => p >= Auth0)) return null;
        if (!_counted && (Access & 0x10) != 0 && Counter < 0xFFFFFF)
        {
            int next = Counter + 1;
            (Mem[CntAt], Mem[CntAt + 1], Mem[CntAt + 2]) = ((byte)next, (byte)(next >> 8), (byte)(next >> 16));
            Save();
        }
        _counted = true;
        byte cfg = Mem[Cfg0 * 4];
        string uid = Convert.ToHexString(Uid), count = Counter.ToString("X6");
        string mirror = Mem[Cfg0 * 4 + 2] < 4 ? "" : (cfg >> 6) switch { 1 => uid, 2 => count, 3 => uid + "x" + count, _ => "" };
        int start = Mem[Cfg0 * 4 + 2] * 4 + (cfg >> 4 & 3);
        var reply = new byte[16];
        for (int i = 0; i < 16; i++)
        {
            int at = pages[i / 4] * 4 + i % 4;
            reply[i] = at >= Pwd * 4 ? (byte)0 : at - start is var k && k >= 0 && k < mirror.Length ? (byte)mirror[k] : Mem[at];
        }
        return reply;
    }

    /// <summary>WRITE: pages 0-1 are read-only; lock bytes, CC and dynamic lock bytes are one-time programmable (OR-ed);
    /// static / dynamic lock bits, CFGLCK and AUTH0 (without PWD_AUTH) refuse the write.</summary>
    private bool Write(int page, byte[] d)
    {
        bool allowed = page is >= 2 and < Pages && (page < Auth0 || _authed) && page switch
        {
            >= 3 and < 16 => ((Mem[10] | Mem[11] << 8) >> page & 1) == 0,
            >= 16 and < DynLock => ((Mem[DynLock * 4] | Mem[DynLock * 4 + 1] << 8) >> (page - 16) / 16 & 1) == 0,
            Cfg0 or Cfg1 => (Access & 0x40) == 0,
            _ => true,
        };
        if (!allowed) return false;
        for (int i = 0; i < 4; i++)
        {
            if (page is 2 or 3 or DynLock) Mem[page * 4 + i] |= page == 2 && i < 2 ? (byte)0 : d[i];
            else Mem[page * 4 + i] = d[i];
        }
        Save();
        return true;
    }

    /// <summary>PWD_AUTH: answers PACK for the right password; with AUTHLIM set, 2^AUTHLIM failures block it for good.</summary>
    private byte[]? PwdAuth(byte[] pwd)
    {
        int limit = Access & 0x07;
        if (limit != 0 && Mem[FailAt] >= 1 << limit) return null;
        bool right = pwd.AsSpan().SequenceEqual(Mem.AsSpan(Pwd * 4, 4));
        if (right || limit != 0)
        {
            Mem[FailAt] = right ? (byte)0 : (byte)(Mem[FailAt] + 1);
            Save();
        }
        _authed = right;
        return right ? Mem[(Pack * 4)..(Pack * 4 + 2)] : null;
    }

    // --- MIFARE Classic 1K ---

    private bool Authenticate(int block, int type, int slot)
    {
        _sector = -1;
        if (!classic || block >= 64 || slot > 1 || SimReader.Keys[slot] is not { } key || type is not (0x60 or 0x61)) return false;
        if (!Mem.AsSpan((block | 3) * 16 + (type == 0x61 ? 10 : 0), 6).SequenceEqual(key)) return false;
        (_sector, _keyB) = (block / 4, type == 0x61);
        return true;
    }

    /// <summary>Access condition C1C2C3 of a group (0-2 data, 3 trailer); inconsistent access bits leave only 111.</summary>
    private static int Condition(ReadOnlySpan<byte> t, int group)
    {
        int c1 = t[7] >> 4, c2 = t[8] & 0x0F, c3 = t[8] >> 4;
        if ((c1 ^ t[6] & 0x0F) != 0x0F || (c2 ^ t[6] >> 4) != 0x0F || (c3 ^ t[7] & 0x0F) != 0x0F) return 7;
        return (c1 >> group & 1) << 2 | (c2 >> group & 1) << 1 | c3 >> group & 1;
    }

    /// <summary>The rights bit of the authenticated key; key B grants nothing while the trailer leaves it readable.</summary>
    private int KeyBit(ReadOnlySpan<byte> trailer) => !_keyB ? 1 : Condition(trailer, 3) < 3 ? 0 : 2;

    private byte[]? ReadBlock(int block)
    {
        if (block >= 64 || block / 4 != _sector) return null;
        var trailer = Mem.AsSpan((block | 3) * 16, 16);
        int key = KeyBit(trailer), condition = Condition(trailer, block % 4);
        var data = Mem[(block * 16)..(block * 16 + 16)];
        if (block % 4 != 3) return (DataRead[condition] & key) != 0 ? data : null;
        Array.Clear(data, 0, 6);
        if ((AccessRead[condition] & key) == 0) Array.Clear(data, 6, 4);
        if ((KeyBRead[condition] & key) == 0) Array.Clear(data, 10, 6);
        return data;
    }

    private bool WriteBlock(int block, byte[] d)
    {
        if (block is 0 or >= 64 || block / 4 != _sector) return false;
        var trailer = Mem.AsSpan((block | 3) * 16, 16);
        int key = KeyBit(trailer), condition = Condition(trailer, block % 4), at = block * 16;
        if (block % 4 != 3)
        {
            if ((DataWrite[condition] & key) == 0) return false;
            d.CopyTo(Mem, at);
        }
        else
        {
            bool keys = (TrailerKeysWrite[condition] & key) != 0, access = (AccessWrite[condition] & key) != 0;
            if (!keys && !access) return false;
            if (keys) { d.AsSpan(0, 6).CopyTo(Mem.AsSpan(at)); d.AsSpan(10, 6).CopyTo(Mem.AsSpan(at + 10)); }
            if (access) d.AsSpan(6, 4).CopyTo(Mem.AsSpan(at + 6));
        }
        Save();
        return true;
    }
}
