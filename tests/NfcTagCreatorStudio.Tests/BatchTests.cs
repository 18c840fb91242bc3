using Nfc.Batch;
using Nfc.Core.Tags;
using Nfc.Reader.Pcsc;

namespace NfcTagCreatorStudio.Tests;

/// <summary>The batch runner over the simulated reader: tag files come and go as its progress asks for them.</summary>
[Collection("SimReader")]
public class BatchTests
{
    private readonly TagsTests _sim = new();
    private int _tags;

    private async Task<BatchProgress> Run(BatchOptions options, Action<BatchProgress, string> onProgress, CancellationToken ct = default)
    {
        using var reader = new PcscReader();
        string? tag = null;
        return await new BatchRunner(reader, options).ProgramAsync(TagsTests.Message, null, p =>
        {
            if (p.State == BatchState.WaitingForTag && (tag is null || !File.Exists(tag))) tag = _sim.Place($"t{++_tags}.ntag215");
            onProgress(p, tag!);
        }, ct);
    }

    [Fact]
    public async Task StopsOnCancel()
    {
        using var cts = new CancellationTokenSource();
        var end = await Run(new BatchOptions(), (p, _) => { if (p.State == BatchState.WaitingForRemoval) cts.Cancel(); }, cts.Token);
        Assert.Equal((BatchState.Stopped, 1), (end.State, end.Succeeded));
    }

    [Fact]
    public async Task SkipsATagTakenAwayMidWrite()
    {
        var end = await Run(new BatchOptions { Target = 1, RetryDetectTimeout = TimeSpan.FromMilliseconds(600) }, (p, tag) =>
        {
            if (p.State == BatchState.Writing && _tags == 1) File.Delete(tag);
        });
        Assert.Equal((BatchState.Done, 1, 1), (end.State, end.Succeeded, end.Skipped));
    }

    [Fact]
    public async Task GivesUpAfterTheRetries()
    {
        var results = new List<TagResult>();
        using var reader = new PcscReader();
        _sim.Place("locked.ntag215");
        await new BatchRunner(reader, new BatchOptions { Target = 1 }).RunAsync(t => t.Protect(TagProtection.Permanent));
        var end = await new BatchRunner(reader, new BatchOptions { Retries = 2 }).RunAsync(t => t.Wipe(), results.Add);
        Assert.Equal((BatchState.Stopped, 3), (end.State, end.Failed));
        Assert.All(results, r => Assert.Equal(TagResultKind.Failed, r.Kind));
    }
}
