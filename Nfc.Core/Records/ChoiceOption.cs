using Nfc.Core.Localization;

namespace Nfc.Core.Records;

/// <summary>
/// One entry of a fixed choice list. <see cref="Value"/> is what the record encodes; <see cref="LabelKey"/>
/// is what the user reads, and changes with the language while the value does not.
/// </summary>
public sealed record ChoiceOption(string Value, string LabelKey)
{
    /// <summary>
    /// Looked up on each read, so it follows the current language without rebuilding the option.
    /// </summary>
    public string Label => Translator.T(LabelKey);

    /// <summary>What the combo box shows. The picked <i>value</i> is what the field holds.</summary>
    public override string ToString() => Label;
}
