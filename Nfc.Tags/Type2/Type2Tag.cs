using System.Buffers.Binary;
using Nfc.Core;
using Nfc.Core.Localization;
using Nfc.Core.Ndef;
using Nfc.Core.Reader;
using Nfc.Core.Tags;

namespace Nfc.Tags;

/// <summary>
/// NFC Forum Type 2 tag (NTAG, MIFARE Ultralight and compatible chips), accessed page by page.
/// </summary>
public sealed class Type2Tag : INfcTag, IIdentifiableTag, IMemoryTag, ICounterTag, IMirrorTag
{
    public TagInfo Info
    {
        get;
        private set;
    }

    private static readonly byte[] DefaultPack = [0x4E, 0x46];
    private static readonly byte[] GetVersion = [0x60];
    private static readonly byte[] ReadSig = [0x3C, 0x00];
    private static readonly byte[] ReadCnt = [0x39, 0x02];

    /// <summary>First page of the user data area.</summary>
    private const int FirstUserPage = 4;

    /// <summary>Largest user area that still ends at page 255.</summary>
    private const int MaxAddressableBytes = 1008;

    // CFG0 (first page after the user area).
    private const byte MirrorConfMask = 0b11_000000;
    private const byte MirrorByteMask = 0b00_11_0000;
    // CFG1 (second page).
    private const byte ReadProtBit = 0x80;
    private const byte CfgLockBit = 0x40;
    private const byte CounterEnableBit = 0x10;
    private const byte CounterPwdProtBit = 0x08;
    private const byte AccessKeepMask = 0b00_111_000;
    private const byte AuthLimitMask = 0b00_000_111;

    private readonly ITagChannel _channel;
    private Type2Layout? _layout;
    private bool _identified;
    private bool _signatureRead;
    private bool _counterRead;
    private bool _counterPwdProtected;
    private byte? _accessByte;
    private byte? _mirrorCfg0;
    private byte _mirrorPage;
    private bool _maskMirror;
    private IPageIo _io;
    private bool _authenticated;
    // Set for a non-NXP chip identified by its layout alone.
    private bool _compatible;

    private Type2Tag(ITagChannel channel, IPageIo io, TagInfo info, Type2Layout? layout)
    {
        _channel = channel;
        _io = io;
        Info = info;
        _layout = layout;
    }

    private interface IPageIo
    {
        byte[] Read(int page, int length);
        void Write(int page, ReadOnlySpan<byte> data);
    }

    /// <summary>
    /// Opens a Type 2 tag, reading its Capability Container. <paramref name="channel"/>
    /// provides the smart-card channel and the optional raw channel.
    /// </summary>
    public static Type2Tag Open(ITagChannel channel)
    {
        IPageIo io = new AcsPageIo(channel);
        var uid = AcsPageIo.Command(channel, [0xFF, 0xCA, 0x00, 0x00, 0x00]);

        byte[] header = io.Read(0, 16);
        var cc = header.AsSpan(12, 4);
        bool staticLocked = header[10] != 0 || header[11] != 0;
        if (cc.IndexOfAnyExcept((byte)0) < 0)
        {
            return OpenBlank(channel, io, uid, staticLocked);
        }
        if (cc[0] != 0xE1)
        {
            throw new TagFormatException(Translator.T("err_no_cc"));
        }

        // Some tags leave the CC slightly larger than the chip supports; cap at
        // page 255 which is the maximum addressable via the current read cmd.
        int capacity = Math.Min(cc[2] * 8, MaxAddressableBytes);

        var layout = Type2Chips.GuessFromCc(cc[2]);
        var tag = new Type2Tag(channel, io, new TagInfo(
            uid,
            layout?.Name ?? "Type 2",
            capacity,
            staticLocked || (cc[3] & 0x0F) != 0,
            false,
            null,
            true),
            layout
        );
        tag.RefreshState();
        return tag;
    }

    /// <summary>
    /// Opens a tag whose Capability Container is still blank. Its size is learnt
    /// by identifying the chip over the raw channel.
    /// </summary>
    private static Type2Tag OpenBlank(ITagChannel channel, IPageIo io, byte[] uid, bool staticLocked)
    {
        var tag = new Type2Tag(channel, io, new TagInfo(uid, "Type 2", 0, staticLocked, false, null, false), null);
        if (channel.Raw is null || tag.IdentifyCore() is null || tag._layout is not Type2Layout blank)
        {
            throw new TagFormatException(Translator.T("err_no_cc"));
        }
        tag.Info = tag.Info with { CapacityBytes = blank.CcSize * 8 };
        tag.RefreshState();
        return tag;
    }

    /// <summary>
    /// Re-reads the dynamic lock bytes and the configuration pages (CFG0/CFG1)
    /// to determine whether the tag is write / read / config protected, and
    /// where its password protection starts (AUTH0).
    /// </summary>
    private void RefreshState()
    {
        bool writeProtected = Info.IsWriteProtected;
        bool passwordProtected = false;
        bool readProtected = false;
        bool configLocked = false;

        try
        {
            if (_layout is null)
            {
                // Whether the tag carries a password can't be read behind a
                // reader; a direct probe surfaces an error if it does. (An
                // open tag simply answers.)
                if (!_authenticated && _io is AcsPageIo)
                {
                    _ = _io.Read(FirstUserPage, 4);
                }
                return;
            }

            if (_layout.DynLockPage is int dynLockPage)
            {
                var dyn = _io.Read(dynLockPage, 4);
                writeProtected |= dyn[0] != 0 || dyn[1] != 0 || dyn[2] != 0;
            }
            if (_layout.CfgPage is int cfgPage)
            {
                var cfg = _io.Read(cfgPage, 8);
                var auth0 = cfg[3];
                byte cfg1 = cfg[4];
                _accessByte = cfg1;
                bool password = Info.Chip is not null || auth0 >= FirstUserPage;
                passwordProtected = auth0 < _layout.UserEndPage && password;
                readProtected = passwordProtected && (cfg1 & ReadProtBit) != 0;
                _counterPwdProtected = password && (cfg1 & 0x18) == 0x18;
                _mirrorCfg0 = password && _layout.Features.HasFlag(TagFeatures.UidMirror) ? cfg[0] : null;
                _mirrorPage = cfg[2];
                configLocked = password && (cfg1 & CfgLockBit) != 0;
            }
        }
        catch (TagCommunicationException) when (!_authenticated && _io is AcsPageIo)
        {
            // Behind the reader a password-protected tag fails the read; treat
            // it as password and read protected.
            passwordProtected = true;
            readProtected = true;
        }

        Info = Info with
        {
            IsWriteProtected = writeProtected,
            IsPasswordProtected = passwordProtected,
            IsReadProtected = readProtected,
            IsConfigLocked = configLocked || Info.IsConfigLocked,
        };
    }

    public ChipInfo? Identify()
    {
        var chip = IdentifyCore();
        if (chip is null)
        {
            return null;
        }
        chip = ReadSignature(chip);
        return ReadCounter(chip);
    }

    private ChipInfo? IdentifyCore()
    {
        if (_identified)
        {
            return Info.Chip;
        }
        _identified = true;
        if (_channel.Raw is null)
        {
            return null;
        }
        UseRawIo();
        if (!Type2Chips.IsNxpUid(Info.Uid) && Info.IsNdefFormatted && _layout is { CfgPage: not null } guess)
        {
            return IdentifyCompatible(guess);
        }
        byte[] version;
        try
        {
            version = _channel.Raw!.Transceive(GetVersion);
        }
        catch (TagCommunicationException)
        {
            return null;
        }
        if (!Type2Chips.IsValidVersion(version))
        {
            return null;
        }
        var family = Type2Chips.FromVersion(version);
        var versionHex = Convert.ToHexString(version, 0, 8);
        var chip = family is not null
            ? new ChipInfo(family.Name, versionHex, family.Features)
            : new ChipInfo(Type2Chips.UnknownName(version.AsSpan(0, 8)), versionHex, 0);

        bool changed = family != _layout;
        _layout = family;
        Info = Info with { Type = chip.Name, Chip = chip };
        // Clamp the capacity to the chip's NDEF area and re-read the
        // configuration with the real layout.
        if (family is not null && Info.IsNdefFormatted)
        {
            if (Info.CapacityBytes > family.MaxNdefBytes)
            {
                Info = Info with { CapacityBytes = family.MaxNdefBytes };
            }
            if (changed && (!Info.IsReadProtected || _authenticated))
            {
                RefreshState();
            }
        }
        return chip;
    }

    private ChipInfo ReadSignature(ChipInfo chip)
    {
        if (_signatureRead || !chip.Supports(TagFeatures.OriginalitySignature) || _channel.Raw is null)
        {
            return chip;
        }
        _signatureRead = true;
        byte[] ecc;
        try
        {
            ecc = _channel.Raw!.Transceive(ReadSig);
        }
        catch (TagCommunicationException)
        {
            var failed = chip with { SignatureStatus = SignatureStatus.Invalid };
            Info = Info with { Chip = failed };
            return failed;
        }
        bool valid = ecc.Length == 32 && NxpSignature.Verify(Info.Uid, ecc);
        var signed = chip with { Signature = ecc.Length == 32 ? ecc : null, SignatureStatus = valid ? SignatureStatus.ValidNxp : SignatureStatus.Invalid };
        Info = Info with { Chip = signed };
        return signed;
    }

    private ChipInfo? ReadCounter(ChipInfo chip, byte? knownAccessByte = null)
    {
        if (_counterRead
            || !chip.Supports(TagFeatures.Counter)
            || _channel.Raw is null
            || _layout?.CfgPage is not int cfg
            || (Info.IsReadProtected && !_authenticated))
        {
            return chip;
        }
        byte access;
        if (knownAccessByte.HasValue)
        {
            access = knownAccessByte.Value;
        }
        else if (_accessByte is byte known)
        {
            access = known;
        }
        else
        {
            try
            {
                byte[] cfg1 = _io.Read(cfg + 1, 4);
                access = cfg1[0];
                _accessByte = access;
            }
            catch (TagCommunicationException)
            {
                return chip;
            }
        }
        bool enabled = (access & CounterEnableBit) != 0;
        bool protectedCounter = enabled && (access & CounterPwdProtBit) != 0;
        _counterPwdProtected = protectedCounter;
        if (!enabled)
        {
            _counterRead = true;
            if (!chip.CounterEnabled && !chip.CounterPasswordProtected && chip.Counter is null)
            {
                return chip;
            }
            var disabled = chip with { Counter = null, CounterEnabled = false, CounterPasswordProtected = false };
            Info = Info with { Chip = disabled };
            return disabled;
        }
        if (protectedCounter && !_authenticated)
        {
            var enabledLocked = chip with { Counter = null, CounterEnabled = true, CounterPasswordProtected = true };
            Info = Info with { Chip = enabledLocked };
            return enabledLocked;
        }
        _counterRead = true;
        int? value = null;
        try
        {
            var counter = _channel.Raw!.Transceive(ReadCnt);
            if (counter.Length == 3)
            {
                value = counter[0] | counter[1] << 8 | counter[2] << 16;
            }
        }
        catch (TagCommunicationException)
        {
            // The tag answered too slowly or NACKed; show the flag without a value.
        }
        var chipWithCounter = chip with { Counter = value, CounterEnabled = true, CounterPasswordProtected = protectedCounter };
        Info = Info with { Chip = chipWithCounter };
        return chipWithCounter;
    }

    private ChipInfo? IdentifyCompatible(Type2Layout guess)
    {
        if (Info.IsReadProtected && !_authenticated)
        {
            var hiddenLayout = Type2Chips.Compatible(guess);
            var hiddenChip = new ChipInfo(hiddenLayout.Name, "", hiddenLayout.Features);
            _layout = hiddenLayout;
            _compatible = true;
            Info = Info with { Type = hiddenChip.Name, Chip = hiddenChip };
            return hiddenChip;
        }
        // If the pages after the guessed CFG page repeat pages 0-2, the memory
        // wraps there and the guess is wrong.
        byte[] firstPages;
        byte[] cfgPages;
        try
        {
            firstPages = _channel.Raw!.Transceive([0x30, 0x00]);
            cfgPages = _channel.Raw.Transceive([0x30, (byte)guess.CfgPage!.Value]);
        }
        catch (TagCommunicationException)
        {
            return null;
        }
        if (firstPages.Length < 16 || cfgPages.Length < 16 || cfgPages.AsSpan(4, 12).SequenceEqual(firstPages.AsSpan(0, 12)))
        {
            return null;
        }
        var family = Type2Chips.Compatible(guess);
        var chip = new ChipInfo(family.Name, "", family.Features);
        _layout = family;
        _compatible = true;
        Info = Info with { Type = chip.Name, Chip = chip };
        RefreshState();
        return chip;
    }

    /// <summary>
    /// Requires an identified chip whose layout supports <paramref name="feature"/>;
    /// otherwise throws with the message <paramref name="unsupportedKey"/>.
    /// </summary>
    private Type2Layout RequireFeature(TagFeatures feature, string unsupportedKey)
    {
        if (_channel.Raw is null)
        {
            throw new NfcException(Translator.T("err_no_native"));
        }
        var chip = IdentifyCore() ?? throw new TagFormatException(Translator.T("err_chip_unidentified"));
        if (_layout is not { } layout || !chip.Supports(feature))
        {
            throw new TagFormatException(Translator.T(unsupportedKey));
        }
        return layout;
    }

    public NdefMessage? ReadNdef()
    {
        if (Info.IsReadProtected && !_authenticated)
        {
            throw new TagPasswordRequiredException();
        }
        if (!Info.IsNdefFormatted)
        {
            return null;
        }

        var tlv = new List<byte>();
        int page = FirstUserPage;
        while (true)
        {
            if (NdefTlv.RequiredLength(tlv.ToArray()) is 0)
            {
                return null;
            }
            if (NdefTlv.RequiredLength(tlv.ToArray()) is int required && tlv.Count >= required)
            {
                break;
            }
            if (tlv.Count >= Info.CapacityBytes)
            {
                throw new TagFormatException(Translator.T("err_tlv_corrupt"));
            }
            int take = Math.Min(16, Info.CapacityBytes - tlv.Count);
            tlv.AddRange(_io.Read(page, take));
            page += take / 4;
        }
        return NdefTlv.Unwrap(tlv.ToArray());
    }

    public void WriteNdef(NdefMessage message)
    {
        var tlv = NdefTlv.PadToPages(NdefTlv.Wrap(message));
        if (tlv.Length > Info.CapacityBytes)
        {
            throw new CapacityExceededException(tlv.Length, Info.CapacityBytes);
        }
        EnsureWritable();
        SuspendMirror();
        EnsureFormatted();
        WriteStream(tlv);
    }

    /// <summary>
    /// Writes a TLV stream, first page last. Page 4 first receives an empty NDEF
    /// TLV, so until the real first page lands the tag reads as empty rather
    /// than half written.
    /// </summary>
    private void WriteStream(byte[] tlv)
    {
        _io.Write(FirstUserPage, new byte[] { 0x03, 0x00, 0xFE, 0x00 });
        for (int i = 1; i < tlv.Length / 4; i++)
        {
            _io.Write(FirstUserPage + i, tlv.AsSpan(i * 4, 4));
        }
        _io.Write(FirstUserPage, tlv.AsSpan(0, 4));

        var readback = new List<byte>();
        for (int i = 0; i < tlv.Length; i += 16)
        {
            readback.AddRange(_io.Read(FirstUserPage + i / 4, Math.Min(16, tlv.Length - i)));
        }
        if (!SameIgnoringLockedMirror(readback, tlv, 0))
        {
            throw new TagCommunicationException(Translator.T("err_verify_write"));
        }
    }

    private bool SameIgnoringLockedMirror(IReadOnlyList<byte> actual, IReadOnlyList<byte> expected, int offset)
    {
        if (actual.Count != expected.Count)
        {
            return false;
        }
        var mirror = _maskMirror ? CurrentMirror : null;
        for (int i = 0; i < actual.Count; i++)
        {
            if (actual[i] != expected[i])
            {
                int aligned = offset + i;
                if (mirror is null || aligned < mirror.Offset || aligned >= mirror.Offset + mirror.Length)
                {
                    return false;
                }
            }
        }
        return true;
    }

    public void WriteUserData(ReadOnlySpan<byte> data)
    {
        // No data: an empty NDEF TLV followed by the terminator.
        var tlv = NdefTlv.PadToPages(data.Length == 0 ? [0x03, 0x00, 0xFE] : data.ToArray());
        if (tlv.Length > Info.CapacityBytes)
        {
            throw new CapacityExceededException(tlv.Length, Info.CapacityBytes);
        }
        EnsureWritable();
        SuspendMirror();
        EnsureFormatted();
        WriteStream(tlv);
    }

    public TagMemoryImage ReadMemory(IProgress<double>? progress = null)
    {
        var layout = _layout;
        // The user area is read first, then whatever the layout adds beyond it.
        var pages = new List<byte[]>();
        int forecast = layout?.UserEndPage ?? FirstUserPage + Info.CapacityBytes / 4;
        int expected = Math.Max(forecast, layout?.TotalPages ?? 0);
        bool complete = ReadPages(pages, forecast, expected, progress);

        List<byte[]>? recovered = null;
        if (complete && _channel.Raw is not null && _io is AcsPageIo && layout is not null && layout.TotalPages > pages.Count)
        {
            var withinKnownSize = new List<byte[]>(pages);
            if (ReadPages(withinKnownSize, layout.TotalPages, expected, progress))
            {
                recovered = withinKnownSize.GetRange(pages.Count, withinKnownSize.Count - pages.Count);
            }
        }
        if (complete && _channel.Raw is not null)
        {
            try
            {
                IdentifyCore();
            }
            catch (TagCommunicationException)
            {
                // The tag left the field after the memory was already copied.
                complete = false;
            }
        }
        // Trust recovered pages only when the chip confirms the layout they were
        // read with; otherwise they could belong to a different type.
        Type2Layout? confirmed = Info.Chip is null ? null : _layout;
        if (confirmed == layout && recovered is not null)
        {
            pages.AddRange(recovered);
        }
        // Read whatever the confirmed layout holds beyond the pages read so far.
        int total = Math.Max(Math.Max(pages.Count, forecast), confirmed?.TotalPages ?? 0);
        if (complete && total > pages.Count)
        {
            ReadPages(pages, total, total, progress);
        }
        if (complete && Info.Chip is { } chip)
        {
            chip = ReadSignature(chip);
            byte? access = confirmed?.CfgPage is int cfgPage && cfgPage + 1 < pages.Count && pages[cfgPage + 1] is { Length: >= 1 } cfg ? cfg[0] : null;
            ReadCounter(chip, access);
        }
        while (pages.Count < total)
        {
            pages.Add(null!);
        }
        if (progress is not null)
        {
            progress.Report(1.0);
        }

        // An unreadable page keeps zeroed bytes and is flagged as not readable.
        var data = new byte[total * 4];
        var readable = new bool[total];
        for (int i = 0; i < total; i++)
        {
            if (pages[i] is { } bytes)
            {
                bytes.CopyTo(data, i * 4);
                readable[i] = true;
            }
        }
        return new TagMemoryImage
        {
            TagType = Info.Type,
            Uid = Info.Uid,
            Atr = _channel.Atr,
            ChipVersion = Info.Chip?.Version is { Length: > 0 } version ? version : null,
            Signature = Info.Chip?.Signature,
            Counter = Info.Chip?.Counter,
            UnitSize = 4,
            Data = data,
            Kinds = Type2Chips.MemoryKinds(total, confirmed ?? UserOnlyLayout(forecast)),
            Readable = readable,
        };
    }

    private static Type2Layout UserOnlyLayout(int userEnd) =>
        new("Type 2", 0, userEnd, null, null, 0);

    /// <summary>Reads pages up to <paramref name="end"/>; returns false on a tag error.</summary>
    private bool ReadPages(List<byte[]> pages, int end, int expected, IProgress<double>? progress)
    {
        while (pages.Count < end)
        {
            int page = pages.Count;
            int count = Math.Min(4, end - page);
            byte[] chunk;
            try
            {
                chunk = _io.Read(page, count * 4);
            }
            catch (TagCommunicationException)
            {
                return false;
            }
            for (int k = 0; k < count; k++)
            {
                pages.Add(chunk.AsSpan(k * 4, 4).ToArray());
            }
            progress?.Report(Math.Min(1.0, (double)pages.Count / Math.Max(expected, 1)));
        }
        return true;
    }

    public void EraseNdef()
    {
        EnsureWritable();
        SuspendMirror();
        EnsureFormatted();
        _io.Write(FirstUserPage, [0x03, 0x00, 0xFE, 0x00]);
    }

    public void Wipe()
    {
        EnsureWritable();
        SuspendMirror();
        EnsureFormatted();
        int end = FirstUserPage + Info.CapacityBytes / 4;
        // Header first, so the tag is empty from that instant.
        _io.Write(FirstUserPage, [0x03, 0x00, 0xFE, 0x00]);
        var zero = new byte[4];
        for (int page = FirstUserPage + 1; page < end; page += 4)
        {
            int batch = Math.Min(4, end - page);
            var data = _io.Read(page, batch * 4);
            for (int i = 0; i < batch; i++)
            {
                if (data.AsSpan(i * 4, 4).IndexOfAnyExcept((byte)0) >= 0)
                {
                    _io.Write(page + i, zero);
                }
            }
        }

        // Verify that the whole user area was cleared.
        var header = _io.Read(FirstUserPage, 4);
        if (!SameIgnoringLockedMirror(header, [0x03, 0x00, 0xFE, 0x00], 0))
        {
            throw new TagCommunicationException(Translator.T("err_verify_wipe_header"));
        }
        for (int page = FirstUserPage + 1; page < end; page += 4)
        {
            int batch = Math.Min(4, end - page);
            if (!SameIgnoringLockedMirror(_io.Read(page, batch * 4), new byte[batch * 4], (page - FirstUserPage) * 4))
            {
                throw new TagCommunicationException(Translator.T("err_verify_wipe_data"));
            }
        }
    }

    private void EnsureWritable()
    {
        if (Info.IsWriteProtected)
        {
            throw new TagProtectedException();
        }
        if (Info.IsPasswordProtected && !_authenticated)
        {
            throw new TagPasswordRequiredException();
        }
    }

    private void EnsureFormatted()
    {
        if (Info.IsNdefFormatted)
        {
            return;
        }
        var layout = _layout ?? throw new TagFormatException(Translator.T("err_no_cc"));
        // Write the Capability Container and an empty NDEF TLV, then verify the CC.
        _io.Write(3, [0xE1, 0x10, layout.CcSize, 0x00]);
        _io.Write(FirstUserPage, [0x03, 0x00, 0xFE, 0x00]);
        var header = _io.Read(3, 4);
        if (header[0] != 0xE1 || header[2] != layout.CcSize)
        {
            throw new TagCommunicationException(Translator.T("err_verify_write"));
        }
        Info = Info with { IsNdefFormatted = true };
    }

    public void Authenticate(byte[] password)
    {
        if (password is not { Length: 4 })
        {
            throw new ArgumentException("The NTAG password must be exactly 4 bytes.", nameof(password));
        }

        if (!Info.IsPasswordProtected && _identified && !_counterPwdProtected)
        {
            return;
        }

        UseRawIo();
        var chip = IdentifyCore() ?? throw new TagFormatException(Translator.T("err_chip_unidentified"));
        if (!chip.Supports(TagFeatures.Password))
        {
            Info = Info with { IsPasswordProtected = false };
            return;
        }

        if (!Info.IsPasswordProtected && !_counterPwdProtected && _layout is { CfgPage: not null } layout)
        {
            try
            {
                int cfgPage = layout.CfgPage.Value;
                var cfg1 = _io.Read(cfgPage + 1, 4);
                _counterPwdProtected = (cfg1[0] & CounterEnableBit) != 0 && (cfg1[0] & CounterPwdProtBit) != 0;
            }
            catch (TagCommunicationException) { }
        }
        if (!Info.IsPasswordProtected && !_counterPwdProtected)
        {
            return;
        }

        try
        {
            byte[] reply = _channel.Raw!.Transceive([0x1B, .. password]);
            if (reply.Length != 2)
            {
                throw new TagAuthenticationException();
            }
        }
        catch (TagCommunicationException ex)
        {
            throw new TagAuthenticationException(ex);
        }
        _authenticated = true;
        if (Info.IsReadProtected)
        {
            RefreshState();
        }
    }

    public void Protect(TagProtection protection)
    {
        if (protection.IsEmpty)
        {
            return;
        }
        // A style whose read-password half would be silently ignored is
        // rejected up front.
        if (protection.HasSeparateReadPassword)
        {
            var chip = (_channel.Raw is not null ? Identify() : null) ?? Info.Chip;
            throw new TagFormatException(Translator.T("err_chip_no_separate_read_pw", chip?.Name ?? Info.Type));
        }
        // Each requested protection must be supported by the identified chip —
        // counter protection included.
        if (protection.EnableCounter)
        {
            _ = RequireFeature(TagFeatures.Counter, "err_cnt_unsupported");
        }
        if (protection.HasAdvancedPassword)
        {
            _ = RequireFeature(TagFeatures.AdvancedPassword, "err_adv_pw_unsupported");
        }
        if (protection.LockConfiguration && !protection.IsPermanent)
        {
            _ = RequireFeature(TagFeatures.ConfigLock, "err_cfglock_unsupported");
        }
        if (protection.AuthLimit is < 0 or > TagProtection.MaxAuthLimit)
        {
            throw new ArgumentOutOfRangeException(nameof(protection), "AUTHLIM must be 0–7.");
        }

        // Password or counter protection first, then the permanent or configuration lock.
        if (protection.HasPassword)
        {
            if (protection.Password is null)
            {
                throw new ArgumentException("Password missing.", nameof(protection));
            }
            SetPassword(protection);
        }
        else if (protection.EnableCounter)
        {
            ConfigureCounter(protection.ProtectCounterWithPassword ? protection.Password ?? throw new ArgumentException("Password missing.", nameof(protection)) : null, protection.Pack ?? DefaultPack);
        }
        if (protection.IsPermanent)
        {
            LockPermanently();
            return;
        }
        if (protection.LockConfiguration)
        {
            LockConfiguration(protection);
        }
    }

    /// <summary>
    /// Sets the CFGLCK bit alone, leaving the access password and every other
    /// CFG byte as they are.
    /// </summary>
    private void LockConfiguration(TagProtection p)
    {
        int cfg = RequireFeature(TagFeatures.ConfigLock, "err_cfglock_unsupported").CfgPage!.Value;
        if (Info.IsPasswordProtected && !_authenticated && p.Password is { } password)
        {
            VerifyPasswordAuth(password, p.Pack ?? DefaultPack);
        }
        EnsureWritable();
        var cfg1 = _io.Read(cfg + 1, 4);
        if ((cfg1[0] & CfgLockBit) != 0)
        {
            Info = Info with { IsConfigLocked = true };
            return;
        }
        byte newCfg1 = (byte)(cfg1[0] | CfgLockBit);
        _io.Write(cfg + 1, [newCfg1, cfg1[1], cfg1[2], cfg1[3]]);
        if (_io.Read(cfg + 1, 4)[0] != newCfg1)
        {
            throw new TagCommunicationException(Translator.T("err_verify_cfglock"));
        }
        _accessByte = newCfg1;
        Info = Info with { IsConfigLocked = true };
    }

    /// <summary>
    /// Locks the tag for good: the CC turns read-only, then the dynamic and
    /// the static lock bytes are set.
    /// </summary>
    private void LockPermanently()
    {
        EnsureWritable();
        EnsureFormatted();
        var cc = _io.Read(3, 4);
        _io.Write(3, [cc[0], cc[1], cc[2], 0x0F]);
        if (_layout?.DynLockPage is int dynLockPage)
        {
            _io.Write(dynLockPage, [0xFF, 0xFF, 0xFF, 0x00]);
        }
        var header = _io.Read(2, 4);
        _io.Write(2, [header[0], header[1], 0xFF, 0xFF]);
        if (_io.Read(2, 4) is not [_, _, 0xFF, 0xFF])
        {
            throw new TagCommunicationException(Translator.T("err_verify_write"));
        }
        Info = Info with { IsWriteProtected = true };
    }

    private void SetPassword(TagProtection p)
    {
        var password = p.Password!;
        bool protectRead = p.ProtectRead;
        bool counter = p.EnableCounter;
        bool guardCounter = p.ProtectCounterWithPassword;
        var pack = p.Pack ?? DefaultPack;
        var layout = RequireFeature(TagFeatures.Password, "err_pw_unsupported");
        int cfg = layout.CfgPage!.Value;
        int authPage = p.FirstProtectedPage ?? FirstUserPage;
        if (authPage < FirstUserPage || authPage >= layout.UserEndPage)
        {
            throw new TagFormatException(Translator.T("err_auth0_range", FirstUserPage, layout.UserEndPage - 1));
        }
        if (pack is not { Length: 2 })
        {
            throw new ArgumentException("PACK must be exactly 2 bytes.", nameof(p));
        }
        EnsureWritable();

        var cfg1 = _io.Read(cfg + 1, 4);
        // CFGLCK, once set, is permanent: the configuration can no longer
        // change, so the memory is left completely untouched.
        if ((cfg1[0] & CfgLockBit) != 0)
        {
            throw new TagProtectedException();
        }

        // The new settings are verified by reading them back, so a failed write
        // aborts the operation rather than leaving the chip locked behind a
        // password that was never stored.
        _io.Write(cfg + 2, password);
        _io.Write(cfg + 3, [pack[0], pack[1], 0x00, 0x00]);
        byte access = (byte)((cfg1[0] & AccessKeepMask) | (protectRead ? ReadProtBit : 0) | (p.AuthLimit & AuthLimitMask));
        if (counter)
        {
            // Enable the 24-bit counter, optionally behind the password.
            access = (byte)((access & ~CounterPwdProtBit) | CounterEnableBit | (guardCounter ? CounterPwdProtBit : 0));
        }
        if (access != cfg1[0])
        {
            _io.Write(cfg + 1, [access, cfg1[1], cfg1[2], cfg1[3]]);
        }
        // Prove that the newly stored password authenticates before publishing
        // an authentication page that later commands would depend on. A
        // separate change to PWD_PACK must be proven as well.
        if (_compatible || protectRead || counter && guardCounter || p.Pack is not null)
        {
            VerifyPasswordAuth(password, pack);
        }
        var cfg0 = _io.Read(cfg, 4);
        _io.Write(cfg, [cfg0[0], cfg0[1], cfg0[2], (byte)authPage]);

        if (_io.Read(cfg, 4)[3] != authPage)
        {
            throw new TagCommunicationException(Translator.T("err_verify_pw"));
        }
        if ((counter || p.AuthLimit != 0) && _io.Read(cfg + 1, 4)[0] != access)
        {
            throw new TagCommunicationException(counter ? Translator.T("err_verify_cnt") : Translator.T("err_verify_pw"));
        }
        _accessByte = access;
        _counterPwdProtected = (access & CounterPwdProtBit) != 0 && (access & CounterEnableBit) != 0;
        Info = Info with { IsPasswordProtected = true, IsReadProtected = protectRead, Chip = Info.Chip is null ? null : Info.Chip with { CounterEnabled = (access & CounterEnableBit) != 0, CounterPasswordProtected = _counterPwdProtected } };
    }

    private void ConfigureCounter(byte[]? password, byte[] pack)
    {
        int cfg = RequireFeature(TagFeatures.Counter, "err_cnt_unsupported").CfgPage!.Value;
        EnsureWritable();
        var cfg1 = _io.Read(cfg + 1, 4);
        if ((cfg1[0] & CfgLockBit) != 0)
        {
            throw new TagProtectedException();
        }
        if (password is not null)
        {
            _io.Write(cfg + 2, password);
            _io.Write(cfg + 3, [pack[0], pack[1], 0x00, 0x00]);
            // Prove that the stored password authenticates before the counter
            // depends on it.
            VerifyPasswordAuth(password, pack);
        }
        byte newCfg1 = (byte)((cfg1[0] & ~CounterPwdProtBit) | CounterEnableBit | (password is null ? 0 : CounterPwdProtBit));
        if (newCfg1 != cfg1[0])
        {
            _io.Write(cfg + 1, [newCfg1, cfg1[1], cfg1[2], cfg1[3]]);
        }
        if (_io.Read(cfg + 1, 4)[0] != newCfg1)
        {
            throw new TagCommunicationException(Translator.T("err_verify_cnt"));
        }
        _accessByte = newCfg1;
        _counterPwdProtected = password is not null;
        Info = Info with { Chip = Info.Chip is null ? null : Info.Chip with { CounterEnabled = true, CounterPasswordProtected = _counterPwdProtected } };
    }

    public bool DisableCounter()
    {
        int cfg = RequireFeature(TagFeatures.Counter, "err_cnt_unsupported").CfgPage!.Value;
        EnsureWritable();
        var cfg1 = _io.Read(cfg + 1, 4);
        if ((cfg1[0] & 0x18) == 0)
        {
            return false;
        }
        if ((cfg1[0] & CfgLockBit) != 0)
        {
            throw new TagProtectedException();
        }
        byte newCfg1 = (byte)(cfg1[0] & ~0x18);
        _io.Write(cfg + 1, [newCfg1, cfg1[1], cfg1[2], cfg1[3]]);
        if ((cfg1[0] & CounterPwdProtBit) != 0 && !Info.IsPasswordProtected)
        {
            _io.Write(cfg + 2, [0xFF, 0xFF, 0xFF, 0xFF]);
            _io.Write(cfg + 3, [0x00, 0x00, 0x00, 0x00]);
        }
        if (_io.Read(cfg + 1, 4)[0] != newCfg1)
        {
            throw new TagCommunicationException(Translator.T("err_verify_cnt"));
        }
        _accessByte = newCfg1;
        _counterPwdProtected = false;
        Info = Info with { Chip = Info.Chip is null ? null : Info.Chip with { Counter = null, CounterEnabled = false, CounterPasswordProtected = false } };
        return true;
    }

    // --- Mirror state ---

    private bool MirrorActive => (_mirrorCfg0.GetValueOrDefault() & MirrorConfMask) != 0;

    /// <summary>
    /// What the tag currently mirrors, as last read from CFG0. The offset counts
    /// from the start of the user area.
    /// </summary>
    public TagMirror? CurrentMirror => MirrorActive
        ? new TagMirror((MirrorMode)(_mirrorCfg0!.Value >> 6), _mirrorPage * 4 + ((_mirrorCfg0.Value & MirrorByteMask) >> 4) - FirstUserPage * 4)
        : null;

    /// <summary>
    /// Disables mirroring before a write. The chip substitutes the mirrored bytes
    /// when they are read back, which would turn the following verification into
    /// a comparison against the tag's own data rather than against what was
    /// written.
    /// </summary>
    private void SuspendMirror()
    {
        if (!MirrorActive)
        {
            return;
        }
        if (Info.IsConfigLocked)
        {
            // CFG cannot be rewritten while locked; instead, excuse any
            // mirrored bytes the chip may substitute while they are being
            // verified.
            _maskMirror = true;
            return;
        }
        try
        {
            ConfigureMirror(null);
        }
        catch (TagFormatException)
        {
            // The mirror cannot be changed on this tag; write regardless.
        }
    }

    public void ConfigureMirror(TagMirror? mirror)
    {
        bool enable = mirror is not null && mirror.Mode != MirrorMode.None;
        if (!enable && !MirrorActive)
        {
            return;
        }
        if (Info.IsConfigLocked)
        {
            // A layout that already matches needs no change ...
            if (Equals(enable ? mirror : null, CurrentMirror))
            {
                return;
            }
            // ... but a different one needs bits that are read-only here.
            throw new TagFormatException(Translator.T("err_mirror_cfglocked"));
        }
        var layout = RequireFeature(TagFeatures.UidMirror, "err_mirror_unsupported");
        int cfg = layout.CfgPage!.Value;
        EnsureWritable();
        // Only the mirror bits and mirror page of CFG0 change, plus the counter
        // enable bit of CFG1 when the mirror includes the counter.
        var cfgPages = _io.Read(cfg, 8);
        if ((cfgPages[4] & CfgLockBit) != 0)
        {
            throw new TagProtectedException();
        }
        byte newCfg0 = (byte)(cfgPages[0] & ~(MirrorConfMask | MirrorByteMask));
        byte page = 0;
        byte newCfg1 = cfgPages[4];
        if (enable)
        {
            int absolute = FirstUserPage * 4 + mirror!.Offset;
            if (mirror.Offset < 0 || absolute + mirror.Length > layout.UserEndPage * 4)
            {
                throw new TagFormatException(Translator.T("err_mirror_range"));
            }
            page = (byte)(absolute / 4);
            newCfg0 |= (byte)((int)mirror.Mode << 6 | absolute % 4 << 4);
            if (mirror.IncludesCounter)
            {
                newCfg1 |= CounterEnableBit;
            }
        }
        _io.Write(cfg, [newCfg0, cfgPages[1], page, cfgPages[3]]);
        if (newCfg1 != cfgPages[4])
        {
            _io.Write(cfg + 1, [newCfg1, cfgPages[5], cfgPages[6], cfgPages[7]]);
        }
        var readback = _io.Read(cfg, 8);
        if (readback[0] != newCfg0 || readback[2] != page || readback[4] != newCfg1)
        {
            throw new TagCommunicationException(Translator.T("err_verify_mirror"));
        }
        _mirrorCfg0 = newCfg0;
        _mirrorPage = page;
        _accessByte = newCfg1;
        if ((newCfg1 & CounterEnableBit) != 0 && Info.Chip is { CounterEnabled: false } chip)
        {
            Info = Info with { Chip = chip with { CounterEnabled = true } };
        }
    }

    private void VerifyPasswordAuth(byte[] password, byte[]? expectedPack = null)
    {
        byte[] expected = expectedPack ?? DefaultPack;
        try
        {
            byte[] reply = _channel.Raw!.Transceive([0x1B, .. password]);
            if (reply.Length < 2 || reply[0] != expected[0] || reply[1] != expected[1])
            {
                throw new TagCommunicationException(Translator.T("err_verify_pw"));
            }
        }
        catch (TagCommunicationException ex)
        {
            throw new TagCommunicationException(Translator.T("err_verify_pw"), ex);
        }
        _authenticated = true;
    }

    public void RemovePasswordProtection()
    {
        if (!Info.IsPasswordProtected && !_counterPwdProtected)
        {
            return;
        }
        if (Info.IsWriteProtected)
        {
            throw new TagProtectedException();
        }
        if (!_authenticated)
        {
            throw new TagPasswordRequiredException();
        }
        int cfg = RequireFeature(TagFeatures.Password, "err_pw_unsupported").CfgPage!.Value;
        var cfg1 = _io.Read(cfg + 1, 4);
        if ((cfg1[0] & CfgLockBit) != 0)
        {
            // Configuration locked: AUTH0, ACCESS and PWD are fixed for good.
            throw new TagProtectedException();
        }
        // AUTH0 goes first, opening the tag before the access byte and the
        // password are reset.
        var cfg0 = _io.Read(cfg, 4);
        _io.Write(cfg, [cfg0[0], cfg0[1], cfg0[2], 0xFF]);
        byte newCfg1 = (byte)(cfg1[0] & 0x30);
        if (newCfg1 != cfg1[0])
        {
            _io.Write(cfg + 1, [newCfg1, cfg1[1], cfg1[2], cfg1[3]]);
        }
        _io.Write(cfg + 2, [0xFF, 0xFF, 0xFF, 0xFF]);
        _io.Write(cfg + 3, [0x00, 0x00, 0x00, 0x00]);
        if (_io.Read(cfg, 4)[3] != 0xFF)
        {
            throw new TagCommunicationException(Translator.T("err_verify_pw_remove"));
        }
        _accessByte = newCfg1;
        _counterPwdProtected = false;
        Info = Info with { IsPasswordProtected = false, IsReadProtected = false, Chip = Info.Chip is null ? null : Info.Chip with { CounterPasswordProtected = false } };
    }

    /// <summary>
    /// Switches to page-addressed I/O through the raw read/write commands
    /// (READ 30 xx / WRITE A2 xx), available when the reader's vendor channel
    /// allows sending them directly to the tag.
    /// </summary>
    private void UseRawIo()
    {
        if (_io is RawPageIo)
        {
            return;
        }
        var raw = _channel.Raw ?? throw new NfcException(Translator.T("err_no_native"));
        _io = new RawPageIo(raw);
    }

    /// <summary>Page I/O via pseudo-APDUs (ACS PC/SC vendor scheme).</summary>
    internal sealed class AcsPageIo(ITagChannel channel) : IPageIo
    {
        public byte[] Read(int page, int length) =>
            Command(channel, [0xFF, 0xB0, 0x00, (byte)page, (byte)length]);

        public void Write(int page, ReadOnlySpan<byte> data)
        {
            List<byte> apdu =
            [
                0xFF,
                0xD6,
                0x00,
                (byte)page,
                0x04,
            ];
            foreach (byte value in data)
            {
                apdu.Add(value);
            }
            Command(channel, [.. apdu]);
        }

        public static byte[] Command(ITagChannel ch, params byte[] apdu)
        {
            byte[] reply = ch.Transmit(apdu);
            if (reply.Length < 2)
            {
                throw new TagCommunicationException(Translator.T("err_short_reply"));
            }
            int sw = BinaryPrimitives.ReadUInt16BigEndian(reply.AsSpan(reply.Length - 2));
            if (sw != 0x9000)
            {
                throw new TagCommunicationException(Translator.T("err_reader_cmd", sw.ToString("X4"), Convert.ToHexString(apdu)));
            }
            return reply[..^2];
        }
    }

    /// <summary>Page I/O via native READ (30 xx) / WRITE (A2 xx) — 4 bytes per page.</summary>
    private sealed class RawPageIo(IRawTagTransport raw) : IPageIo
    {
        public byte[] Read(int page, int length)
        {
            // The native READ returns four pages at once; loop until satisfied.
            var result = new byte[length];
            int read = 0;
            for (int p = page; read < length; p += 4)
            {
                var reply = raw.Transceive([0x30, (byte)p]);
                if (reply.Length < 16)
                {
                    throw new TagCommunicationException(Translator.T("err_read_page", p));
                }
                Array.Copy(reply, 0, result, read, Math.Min(16, length - read));
                read += 16;
            }
            return result;
        }

        public void Write(int page, ReadOnlySpan<byte> data)
        {
            byte[] reply = raw.Transceive([0xA2, (byte)page, .. data]);
            if (reply.Length != 1 || reply[0] != 0x0A)
            {
                throw new TagCommunicationException(Translator.T("err_write_page", page));
            }
        }
    }
}
