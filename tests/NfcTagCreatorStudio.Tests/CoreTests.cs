using Avalonia.Headless.XUnit;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Nfc.Core.Config;
using Nfc.Core.Diagnostics;
using Nfc.Core.Licensing;
using Nfc.Core.Localization;
using Nfc.Core.Ndef;
using Nfc.Core.Security;
using Nfc.Core.Signals;
using Nfc.Licensing;

namespace NfcTagCreatorStudio.Tests;

// The translator test switches the shared language, so this class runs alone, after the others.
[CollectionDefinition("Translator", DisableParallelization = true)]
public sealed class TranslatorCollection;

[Collection("Translator")]
public sealed class CoreTests
{
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;

    [Theory]
    [InlineData("https://www.example.com/a", 0x02)]
    [InlineData("ftp://anonymous:anonymous@host", 0x07)]
    [InlineData("urn:nfc:wkt:U", 0x23)]
    [InlineData("custom-scheme:x", 0x00)]
    public void Uri_record_uses_the_longest_prefix_and_expands_it(string uri, byte code)
    {
        var record = NdefRecord.Uri(uri);
        Assert.Equal(code, record.Payload[0]);
        Assert.True(record.TryGetUri(out var back));
        Assert.Equal(uri, back);
    }

    [Fact]
    public void Message_round_trips_through_the_tlv()
    {
        var mime = NdefRecord.Mime("text/vcard", new byte[300]); // long record: 4-byte payload length
        var message = new NdefMessage(NdefRecord.Uri("tel:+123"), NdefRecord.Text("Zażółć", "pl"), mime);
        var back = NdefTlv.Unwrap([0x00, .. NdefTlv.Wrap(message)])!;
        Assert.Equal(message.ToBytes(), back.ToBytes());
        Assert.True(back.Records[1].TryGetText(out var text, out var lang));
        Assert.Equal(("Zażółć", "pl"), (text, lang));
        Assert.Equal("text/vcard", back.Records[2].TypeAsString);
        Assert.Throws<FormatException>(() => NdefTlv.Unwrap([0x03, 0x10, 0xD1]));
    }

    [Fact]
    public void Utf16_text_is_read_by_its_status_byte()
    {
        var record = new NdefRecord(Tnf.WellKnown, "T"u8.ToArray(), [0x82, .. "en"u8, .. Encoding.BigEndianUnicode.GetBytes("hi")], null);
        Assert.True(record.TryGetText(out var text, out var lang));
        Assert.Equal(("hi", "en"), (text, lang));
    }

    [Fact]
    public void Workspace_config_round_trips()
    {
        var config = WorkspaceConfig.Create("Shop", [new ItemConfig("url", new() { ["url"] = "https://x.example" })],
            new SeriesConfig(true, 5, false, Protection: "password"));
        var back = WorkspaceConfigSerializer.Parse(WorkspaceConfigSerializer.Serialize(config));
        Assert.Equal(("Shop", config.Series, "https://x.example"), (back.Name, back.Series, back.Items[0].Values["url"]));
    }

    [Theory]
    [InlineData("{")]
    [InlineData("""{"format":"other","version":1}""")]
    [InlineData("""{"format":"nfc-tag-creator-workspace","version":2}""")]
    public void Workspace_config_refuses_foreign_or_newer_files(string json)
        => Assert.Throws<ConfigException>(() => WorkspaceConfigSerializer.Parse(json));

    [AvaloniaFact] // on the UI thread: open windows re-label themselves when the language changes
    public void Translator_has_every_text_in_each_language_then_falls_back_to_the_key()
    {
        static string Placeholders(string text) => string.Join(",", Regex.Matches(text, @"\{\d+[^}]*\}").Select(m => m.Value).Order());
        var english = Translator.LoadStrings("en");
        foreach (var code in new[] { "pl", "de", "es", "fr" })
        {
            var strings = Translator.LoadStrings(code);
            Assert.All(english, e =>
            {
                Assert.False(string.IsNullOrWhiteSpace(Assert.Contains(e.Key, strings)), $"{code}: {e.Key}");
                Assert.Equal(Placeholders(e.Value), Placeholders(strings[e.Key]));
            });
        }
        Translator.Instance.Language = "pl";
        try
        {
            Assert.Equal(Translator.LoadStrings("pl")["err_pw_wrong"], Translator.T("err_pw_wrong"));
            Assert.Equal("no_such_key", Translator.T("no_such_key"));
        }
        finally { Translator.Instance.Language = "en"; }
        Assert.Equal(["de", "en", "en"], [Translator.MatchLanguage("C", "de_DE.UTF-8"), Translator.MatchLanguage("xx"), Translator.MatchLanguage()]);
    }

    [Theory]
    [InlineData("1B12345678", true, "1B********")]
    [InlineData("FFD60027041234ABCD", false, "FFD6002704********")]            // NTAG212 / Ultralight EV1 128 B PWD page
    [InlineData("FFD6002B04FFFFFFFF", false, "FFD6002B04FFFFFFFF")]            // factory password stays readable
    [InlineData("FF82000006112233445566", false, "FF82000006************")]
    [InlineData("FFD6000710D3F7D3F7D3F77F078840112233445566", false, "FFD6000710D3F7D3F7D3F77F078840************")]
    [InlineData("FFD6000710112233445566FF078069FFFFFFFFFFFF", false, "FFD6000710************FF078069FFFFFFFFFFFF")] // custom key A
    [InlineData("FFC200010E5F4604A086010095051B1234567800", false, "FFC200010E5F4604A086010095051B********00")]      // transceive with Le
    public void Sanitizer_masks_passwords_and_keys(string tx, bool raw, string logged)
        => Assert.Equal(logged, ApduSanitizer.MaskTx(Convert.FromHexString(tx), raw));

    [Fact]
    public void Secret_protector_round_trips_only_on_its_own_key()
    {
        var sealedText = new SecretProtector(_dir).Protect("1234");
        Assert.Equal("1234", new SecretProtector(_dir).Unprotect(sealedText));
        Assert.Null(new SecretProtector(Directory.CreateTempSubdirectory().FullName).Unprotect(sealedText));
        Assert.Null(new SecretProtector(_dir).Unprotect(sealedText[..^4] + "AAAA"));
    }

    [Fact]
    public void License_service_is_demo_until_a_valid_key_is_activated()
    {
        using var issuer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var publicKey = Convert.ToBase64String(issuer.ExportSubjectPublicKeyInfo());
        var payload = LicensePayload.Create(2, 42, LicenseType.PersonalPro, new DateOnly(2026, 3, 1)).ToBytes();
        var key = LicenseKeyCodec.Format([.. payload, .. issuer.SignData(LicenseKeys.Message(payload, LicenseName.Normalize("Ada")),
            HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)]);
        LicenseService Service() => new(new LicenseStore(_dir), new LicenseVerifier(publicKey), 2);

        var service = Service();
        service.Load();
        Assert.True(service.IsDemo);
        Assert.False(service.Activate("Eve", key).IsValid);
        Assert.True(service.Activate("Ada", key).IsValid);

        var reloaded = Service();
        reloaded.Load();
        Assert.Equal(42u, reloaded.License!.Serial);

        File.WriteAllText(Path.Combine(_dir, "license.dat"), "aes:broken");
        reloaded.Load();
        Assert.True(reloaded.IsDemo && reloaded.StoredLicenseUnreadable);
    }

    private sealed class Clock : TimeProvider
    {
        public long Now;
        public override long GetTimestamp() => Now;
    }

    private sealed class Player : ISoundPlayer
    {
        public readonly List<SignalKind> Played = [];
        public void Play(SignalKind kind) => Played.Add(kind);
    }

    [Fact]
    public void Signal_service_drops_a_repeat_within_its_interval()
    {
        var (clock, player) = (new Clock(), new Player());
        var signals = new SignalService(() => new SignalSettings(true, false), player, () => null, a => a(), clock);
        signals.Notify(SignalKind.Success);
        signals.Notify(SignalKind.Success);
        signals.Notify(SignalKind.Error);
        clock.Now += Stopwatch.Frequency;
        signals.Notify(SignalKind.Error);
        Assert.Equal([SignalKind.Success, SignalKind.Error, SignalKind.Error], player.Played);
    }
}
