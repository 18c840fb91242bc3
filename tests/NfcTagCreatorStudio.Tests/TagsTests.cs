using Nfc.Batch;
using Nfc.Core;
using Nfc.Core.Ndef;
using Nfc.Core.Tags;
using Nfc.Reader.Pcsc;
using Nfc.Tags;

namespace NfcTagCreatorStudio.Tests;

/// <summary>The tag engines through PcscReader over the simulated reader, each test in its own PCSC_SIM_DIR; then the pure rules.</summary>
[Collection("SimReader")]
public class TagsTests
{
    internal static readonly NdefMessage Message = new(NdefRecord.Uri("https://example.com/tags"));
    private static readonly byte[] Pw = [1, 2, 3, 4];
    internal readonly string Dir = Directory.CreateTempSubdirectory("pcsc-sim").FullName;

    public TagsTests() => Environment.SetEnvironmentVariable("PCSC_SIM_DIR", Dir);

    internal string Place(string name) { var path = Path.Combine(Dir, name); File.WriteAllBytes(path, []); return path; }

    /// <summary>One tap: a fresh connection and a freshly opened tag, as the program makes for each operation.</summary>
    private static async Task<T> Tap<T>(Func<INfcTag, T> use)
    {
        using var reader = new PcscReader();
        using var channel = await reader.WaitForTagAsync();
        return use(TagFactory.Open(channel));
    }

    [Theory]
    [InlineData("a.ntag215", "NTAG215")]
    [InlineData("a.mfc1k", "MIFARE Classic 1K")]
    public async Task WritesReadsErasesAndWipes(string file, string type)
    {
        Place(file);
        await Tap(t => { Assert.Equal(type, t.Info.Type); t.WriteNdef(Message); return 0; });
        Assert.Equal(NdefTlv.Wrap(Message), await Tap(t => NdefTlv.Wrap(t.ReadNdef()!)));
        Assert.Null(await Tap(t => { t.EraseNdef(); return t.ReadNdef(); }));
        await Tap(t => { t.WriteNdef(Message); t.Wipe(); return 0; });
        var user = await Tap(t => ((IMemoryTag)t).ReadMemory().UserData());
        Assert.Equal([0x03, 0x00, 0xFE], user[..3]);
        Assert.All(user[3..], b => Assert.Equal(0, b));
    }

    [Theory]
    [InlineData("a.ntag215")]
    [InlineData("a.mfc1k")]
    public async Task PasswordGuardsReadAndWriteUntilRemoved(string file)
    {
        Place(file);
        await Tap(t => { t.WriteNdef(Message); t.Protect(TagProtection.WithPassword(Pw, protectRead: true)); return 0; });
        await Tap(t => Assert.ThrowsAny<NfcException>(() => t.ReadNdef()));
        await Tap(t => Assert.ThrowsAny<NfcException>(() => t.WriteNdef(Message)));
        await Tap(t => Assert.Throws<TagAuthenticationException>(() => t.Authenticate([9, 9, 9, 9])));
        await Tap(t => { t.Authenticate(Pw); Assert.NotNull(t.ReadNdef()); t.EraseNdef(); t.RemovePasswordProtection(); return 0; });
        Assert.False(await Tap(t => t.Info.IsPasswordProtected || t.ReadNdef() is not null));
    }

    [Theory]
    [InlineData("a.ntag215")]
    [InlineData("a.mfc1k")]
    public async Task PermanentLockMakesTheTagReadOnly(string file)
    {
        Place(file);
        await Tap(t => { t.WriteNdef(Message); t.Protect(TagProtection.Permanent); return 0; });
        await Tap(t => { Assert.True(t.Info.IsWriteProtected); return Assert.Throws<TagProtectedException>(() => t.WriteNdef(Message)); });
        Assert.NotNull(await Tap(t => t.ReadNdef()));
    }

    [Fact]
    public async Task CounterTurnsOnAndOff()
    {
        Place("a.ntag215");
        await Tap(t => { t.Protect(TagProtection.WithCounter()); return 0; });
        var on = (await Tap(t => ((IIdentifiableTag)t).Identify()))!;
        Assert.True(on.CounterEnabled);
        Assert.True(on.Counter > 0);
        Assert.True(await Tap(t => ((ICounterTag)t).DisableCounter()));
        Assert.False((await Tap(t => ((IIdentifiableTag)t).Identify()))!.CounterEnabled);
    }

    [Theory]
    [InlineData("a.ntag215")]
    [InlineData("a.mfc1k")]
    public async Task DumpSavesAsJsonAndBinAndClonesOntoABlankTag(string file)
    {
        var first = Place(file);
        await Tap(t => { t.WriteNdef(Message); return 0; });
        TagMemoryImage image;
        using (var reader = new PcscReader())
            (image, _) = await TagReader.ReadProtectedAsync(reader, null, default, new MifareKeyDictionary(MifareKeyDictionary.Parse("# mine\nA0B0C0D0E0F0\n")));
        Assert.DoesNotContain(false, image.Readable);
        var json = TagDumpFile.FromJson(TagDumpFile.ToJson(image));
        Assert.Equal(image.Data, json.Data);
        Assert.Equal(image.Kinds, json.Kinds);
        Assert.Equal(image.SectorKeys?.Select(k => k.KeyA), json.SectorKeys?.Select(k => k.KeyA));
        Assert.Equal(image.UserData(), TagDumpFile.FromBin(TagDumpFile.ToBin(image)).UserData());

        File.Delete(first);
        Place("b" + Path.GetExtension(file));
        using (var reader = new PcscReader())
            Assert.Equal(1, (await new BatchRunner(reader, new BatchOptions { Target = 1 }).CloneAsync(json.CloneStream())).Succeeded);
        Assert.Equal(NdefTlv.Wrap(Message), await Tap(t => NdefTlv.Wrap(t.ReadNdef()!)));
    }

    [Fact]
    public void AccessBitsEncodeDecodeAndTrailerRules()
    {
        var ndef = MifareAccess.Decode(1, MifareAccess.Encode(0, 0, 0, MifareClassic.TrailerKeyB, MifareClassic.GpbNdefRw));
        Assert.Equal([0x7F, 0x07, 0x88, 0x40], ndef.Bytes);
        Assert.Equal([0, 0, 0, MifareClassic.TrailerKeyB], ndef.Conditions!);
        Assert.False(ndef.Trailer.KeyBReadable);
        Assert.Equal(KeyAccess.KeyAB, ndef.Data(0).Write);
        // Transport trailer: key B readable, so what it grants falls to key A.
        var transport = MifareAccess.FromTrailer(1, Convert.FromHexString("FFFFFFFFFFFFFF078069FFFFFFFFFFFF"));
        Assert.True(transport.Trailer.KeyBReadable);
        Assert.Equal(KeyAccess.KeyA, transport.Data(0).Write);
        Assert.True(MifareAccess.Decode(1, MifareAccess.Encode(2, 2, 2, MifareClassic.TrailerFrozen)).Trailer.Frozen);
        Assert.False(MifareAccess.Decode(1, [0xFF, 0xFF, 0xFF, 0x69]).Valid);
    }

    [Fact]
    public void MadCrcChecksTheDirectory()
    {
        var mad = MifareClassic.BuildMad1(Enumerable.Range(1, 15));
        Assert.Equal("140103E103E1", Convert.ToHexString(mad, 0, 6));
        Assert.Equal(Enumerable.Range(1, 15), MifareClassic.ParseMad(mad));
        mad[5] ^= 1;
        Assert.Throws<FormatException>(() => MifareClassic.ParseMad(mad));
    }

    [Theory]
    [InlineData("8B76052EE42F5567BEB53238B3E3F9950707C0DCC956B5C5EFCFDB709B2D82B3", true)]
    [InlineData("8B76052EE42F5567BEB53238B3E3F9950707C0DCC956B5C5EFCFDB709B2D82B4", false)]
    public void NxpSignatureVerifiesAgainstNxpsKey(string signature, bool valid) =>
        Assert.Equal(valid, NxpSignature.Verify(Convert.FromHexString("04E10CDA993C80"), Convert.FromHexString(signature)));
}
