using Nfc.Core.Help;
using Nfc.Core.Localization;

namespace NfcTagCreatorStudio.Tests;

public sealed class HelpTests
{
    [Fact]
    public void EmbeddedManualResolvesEveryTopicAndLink_AndEnglishTextsLoad()
    {
        var help = HelpCatalog.Load("en");
        Assert.All(HelpTopics.All, id => Assert.NotNull(help.Find(id)));
        Assert.All(help.InternalLinks(), link => Assert.NotNull(help.Find(link.target)));
        Assert.Equal("Ready", Translator.T("st_ready"));
    }
}
