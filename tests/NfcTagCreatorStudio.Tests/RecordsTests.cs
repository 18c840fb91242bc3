using System.Text;
using Nfc.Core.Config;
using Nfc.Core.Ndef;
using Nfc.Core.Records;
using Nfc.Records;

namespace NfcTagCreatorStudio.Tests;

public class RecordsTests
{
    static readonly RecordTypeRegistry Registry = new(BuiltInRecordTypes.All);

    static RecordItem Make(string id, string values)
    {
        var item = Registry.Find(id).Create();
        item.SetValues(values.Split(';').Select(p => p.Split('=', 2)).ToDictionary(p => p[0], p => p[1]));
        return item;
    }

    static string Hex(string s) => Convert.ToHexString(Encoding.UTF8.GetBytes(s));

    [Theory]
    [InlineData("url", "url=www.example.com/a", Tnf.WellKnown, "U", "02")]
    [InlineData("customUrl", "uri=tel:+3112345", Tnf.WellKnown, "U", "05")]
    [InlineData("location", "latitude=52,1;longitude=-4.25;label=My place", Tnf.WellKnown, "U", "0067656F3A35322E312C2D342E3235")]
    [InlineData("text", "text=Hello;language=en", Tnf.WellKnown, "T", "02656E48656C6C6F")]
    [InlineData("contact", "firstName=Ann;lastName=Lee;phoneMobile=+31 6 12", Tnf.MimeMedia, "text/vcard", "424547494E3A5643415244")]
    [InlineData("wifi", "ssid=Home;password=secret123", Tnf.MimeMedia, "application/vnd.wfa.wsc", "104A00011010")]
    [InlineData("bluetooth", "mac=00:11:22:33:44:55;name=Spk", Tnf.MimeMedia, "application/vnd.bluetooth.ep.oob", "0D00554433221100")]
    [InlineData("app", "package=com.example.app", Tnf.External, "android.com:pkg", "636F6D2E")]
    [InlineData("print3d", "color=#ff0000;brand=Acme;minTemp=190;maxTemp=220", Tnf.MimeMedia, "application/json", "7B2270726F746F636F6C223A226F70656E73706F6F6C22")]
    [InlineData("customData", "mime=text/plain;content=hi", Tnf.MimeMedia, "text/plain", "6869")]
    [InlineData("raw", "tnf=5;type=;id=;payload=01:02", Tnf.Unknown, "", "0102")]
    public void Record_types_build_their_record_and_read_back(string id, string values, Tnf tnf, string type, string head)
    {
        var item = Make(id, values);
        Assert.Empty(item.Validate());
        var record = item.Build();
        Assert.Equal((tnf, type), (record.Tnf, record.TypeAsString));
        Assert.StartsWith(head, Convert.ToHexString(record.Payload));

        var back = Registry.TryParse(NdefMessage.Parse(new NdefMessage(record).ToBytes()).Records[0]);
        Assert.Equal(id, back.TypeId);
        Assert.Equal(record.Payload, back.Build().Payload);
    }

    [Fact]
    public void VCard_round_trips_escaped_values()
    {
        var model = new ContactModel { FirstName = "Ann", LastName = "Lee", Organization = "A;B, C", Street = "Line1\nLine2", Note = "x\\y" };
        model.Emails.Add(new ContactEmail(EmailKind.Home, "ann@example.com"));
        var card = VCardWriter.Write(model);

        Assert.True(VCardParser.TryParse(card, out var back));
        Assert.Equal(("A;B, C", "Line1\nLine2", "x\\y"), (back.Organization, back.Street, back.Note));
        Assert.Equal(card, VCardWriter.Write(back));
    }

    [Theory]
    [InlineData("url", "url=not a url", "v_url", null)]
    [InlineData("contact", "firstName=A;phoneWork=12ab", "v_phone", "12ab")]
    [InlineData("contact", "firstName=A;emailWork=a@b", "v_email", "a@b")]
    [InlineData("location", "latitude=91;longitude=0", "v_latitude", null)]
    [InlineData("search", "query= ", "v_required", "f_query")]
    public void Rules_report_bad_values(string id, string values, string key, string? arg)
    {
        var expected = arg == null ? Rules.T(key) : Rules.T(key, Rules.T(arg));
        Assert.Equal([expected], Make(id, values).Validate());
    }

    [Fact]
    public void Workspace_saves_loads_and_undoes_an_edit()
    {
        var ws = new Workspace(Registry);
        ws.AddRange([Make("url", "url=example.com"), Make("text", "text=Hi;language=en"), Make("wifi", "ssid=Home;security=open")]);
        var copy = new Workspace(Registry);
        Assert.Empty(copy.LoadConfig(WorkspaceConfigSerializer.Parse(WorkspaceConfigSerializer.Serialize(ws.ToConfig("t")))));
        Assert.Equal(ws.BuildMessage().ToBytes(), copy.BuildMessage().ToBytes());

        var text = (TextItem)copy.Items[1];
        text.Text = "Bye";
        copy.History.Undo();
        Assert.Equal("Hi", text.Text);
        copy.History.Redo();
        Assert.Equal("Bye", text.Text);
    }
}
