using App.Avalonia.ViewModels;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using Nfc.Core.Ndef;
using static Nfc.Core.Localization.Translator;

namespace NfcTagCreatorStudio.Tests;

/// <summary>The app's jobs through the main view model, hooked up as MainWindow does, over the simulated reader.</summary>
[Collection("SimReader")]
public class AppJobsTests
{
    private readonly TagsTests _sim = new();
    private readonly List<string> _refusals = [];
    private readonly MainViewModel _vm;

    public AppJobsTests()
    {
        _vm = new MainViewModel
        {
            Confirm = (_, _) => Task.FromResult(true),
            ShowDemoRestriction = text => { _refusals.Add(text); return Task.CompletedTask; },
        };
        _vm.NewWorkspace();
    }

    private void Add(string type, string values)
    {
        _vm.SelectedType = _vm.RecordTypes.First(t => t.Id == type);
        _vm.AddItemCommand.Execute(null);
        _vm.Workspace.Items[^1].SetValues(values.Split(';').Select(p => p.Split('=', 2)).ToDictionary(p => p[0], p => p[1]));
    }

    /// <summary>Runs a command to its end, then lets the progress it posted to the UI thread land.</summary>
    private async Task Run(IAsyncRelayCommand command)
    {
        await command.ExecuteAsync(null);
        Dispatcher.UIThread.RunJobs();
    }

    private byte[] UserArea(string tag) => File.ReadAllBytes(tag)[16..(16 + 496)];

    private async Task<string> WriteUrlAndTextAsync()
    {
        var tag = _sim.Place("a.ntag215");
        Add("url", "url=www.example.com/a");
        Add("text", "text=Hello;language=en");
        await Run(_vm.StartCommand);
        return tag;
    }

    [AvaloniaTheory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task WritesOneTagOrASeries(bool series)
    {
        var done = Directory.CreateDirectory(Path.Combine(_sim.Dir, "done")).FullName;
        int n = 0;
        _vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(MainViewModel.StateText)) return;
            if (_vm.StateText == T("st_remove"))
                foreach (var f in Directory.GetFiles(_sim.Dir)) File.Move(f, Path.Combine(done, Path.GetFileName(f)));
            else if (_vm.StateText == T("st_place") && Directory.GetFiles(_sim.Dir).Length == 0) _sim.Place($"t{++n}.ntag215");
        };
        (_vm.IsSeries, _vm.Count) = (series, 3);
        await WriteUrlAndTextAsync();
        Assert.Equal((series ? 3 : 1, 0, 0, T("st_done")), (_vm.Succeeded, _vm.Failed, _vm.Skipped, _vm.StateText));
        var tlv = NdefTlv.Wrap(_vm.Workspace.BuildMessage());
        Assert.All(Directory.GetFiles(_sim.Dir, "*", SearchOption.AllDirectories), f => Assert.Equal(tlv, UserArea(f)[..tlv.Length]));
        Assert.Equal(series ? 3 : 1, _vm.Log.Count);
    }

    [AvaloniaFact]
    public async Task ReadsATagBackIntoTheWorkspaceAndTheHistory()
    {
        await WriteUrlAndTextAsync();
        _vm.ClearWorkspaceCommand.Execute(null);
        await Run(_vm.ReadTagCommand);
        _vm.AddReadToWorkspaceCommand.Execute(null);
        await Run(_vm.ReadTagCommand);
        _vm.AddReadAsRawToWorkspaceCommand.Execute(null);
        Assert.Equal(["url", "text", "raw", "raw"], _vm.Workspace.Items.Select(i => i.TypeId));
        Assert.Equal(2, _vm.ReadHistory.Count(h => h.Ok));
        Assert.Contains("https://www.example.com/a | Hello", _vm.HistoryCsv());
    }

    [AvaloniaFact]
    public async Task ErasesATag()
    {
        var tag = await WriteUrlAndTextAsync();
        await Run(_vm.ClearTagsCommand);
        Assert.Equal([0x03, 0x00, 0xFE, .. new byte[493]], UserArea(tag));
        Assert.Equal(T("counter", T("verb_erased"), 1, 1), _vm.CounterText);
    }

    [AvaloniaFact]
    public async Task ClonesAReadDumpOntoABlankTag()
    {
        var source = await WriteUrlAndTextAsync();
        await Run(_vm.ReadMemoryCommand);
        File.Move(source, source + ".done");
        var copy = _sim.Place("b.ntag215");
        await Run(_vm.CloneDumpCommand);
        Assert.Equal(UserArea(source + ".done"), UserArea(copy));
    }

    [AvaloniaFact]
    public async Task ReadsMifareMemoryWithTheKeyDictionary()
    {
        var tag = _sim.Place("a.mfc1k");
        await Run(_vm.ReadMemoryCommand);
        var mem = File.ReadAllBytes(tag);
        byte[] key = [0xA1, 0xB2, 0xC3, 0xD4, 0xE5, 0xF6];
        key.CopyTo(mem, 11 * 16);
        key.CopyTo(mem, 11 * 16 + 10);
        File.WriteAllBytes(tag, mem);
        await Run(_vm.ReadMemoryCommand);
        Assert.Equal(T("mfs_unreadable"), _vm.MifareSectors[2].Details);
        _vm.LoadKeyDictionary(null, "my.keys", "# shop keys\nA1B2C3D4E5F6\n");
        await Run(_vm.ReadMemoryCommand);
        Assert.Equal(16, _vm.MifareSectors.Count);
        Assert.Equal(T("mfs_keys", "A1B2C3D4E5F6", "A1B2C3D4E5F6"), _vm.MifareSectors[2].Keys);
        Assert.Equal(T("insp_dict_custom", 4, "my.keys"), _vm.KeyDictionaryInfo);
    }

    [AvaloniaFact]
    public async Task DemoRefusesProtectionAndALongMessage()
    {
        var tag = _sim.Place("a.ntag215");
        await Run(_vm.ProtectTagsCommand);
        Add("text", "text=" + new string('x', 90) + ";language=en");
        await Run(_vm.StartCommand);
        Assert.Equal([T("demo_protection"), T("demo_size", 80, _vm.Workspace.SizeBytes())], _refusals);
        Assert.Empty(File.ReadAllBytes(tag));
    }

    [AvaloniaFact]
    public void PhonePreviewFollowsAMixedWorkspace()
    {
        Add("text", "text=Hi;language=en");
        Add("url", "url=www.example.com");
        Add("wifi", "ssid=Home;password=secret123");
        Assert.Equal([T("ph_ios_text"), T("ph_ios_web"), T("ph_ios_wifi")], _vm.PhoneRows.Select(r => r.IphoneNote));
        Assert.Equal([T("ph_note_first_only"), T("ph_note_ios_move_first")], _vm.PhoneNotes);
    }
}
