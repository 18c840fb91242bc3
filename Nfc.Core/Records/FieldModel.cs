using CommunityToolkit.Mvvm.ComponentModel;
using Nfc.Core.Localization;

namespace Nfc.Core.Records;

public sealed partial class FieldModel : ObservableObject, ILocalizable
{
    readonly string _labelKey;
    readonly string _placeholderKey;
    readonly IReadOnlyList<ChoiceOption>? _options;
    bool _syncing;

    public FieldModel(string key, string labelKey, string placeholderKey = "", bool multiLine = false, string defaultValue = "")
    {
        Key = key;
        _labelKey = labelKey;
        _placeholderKey = placeholderKey;
        IsMultiLine = multiLine;
        _value = defaultValue;
        Translator.Subscribe(this);
    }

    /// <summary>A fixed list of choices. The value is the stored token; the label is what is shown.</summary>
    private FieldModel(string key, string labelKey, IReadOnlyList<ChoiceOption> options, string? defaultValue)
        : this(key, labelKey, defaultValue: defaultValue ?? options[0].Value)
    {
        _options = options;
        _choices = BuildChoices();
        // Set through the field, so no change handler runs during construction; null if the
        // default is not among the options.
        _selectedChoice = _choices.FirstOrDefault(c => c.Value == Value);
    }

    public static FieldModel Choice(string key, string labelKey,
        IEnumerable<ChoiceOption> options, string? defaultValue = null)
        => new(key, labelKey, [.. options], defaultValue);

    public string Key { get; }
    public string Label => Translator.T(_labelKey);
    public string Placeholder => _placeholderKey.Length > 0 ? Translator.T(_placeholderKey) : Label;
    public bool IsMultiLine { get; }
    public bool IsChoice => _options != null;
    public double MinHeight => IsMultiLine ? 72 : 0;

    [ObservableProperty]
    string _value;

    [ObservableProperty]
    IReadOnlyList<ChoiceOption> _choices = Array.Empty<ChoiceOption>();

    [ObservableProperty]
    ChoiceOption? _selectedChoice;

    /// <summary>First arg is the old value (for undo), second is the new one.</summary>
    public event Action<FieldModel, string, string>? ValueEdited;

    /// <summary>
    /// The copies give the list new instances on every rebuild, so the combo re-reads each label.
    /// </summary>
    IReadOnlyList<ChoiceOption> BuildChoices() => _options!.Select(o => o with { }).ToList();

    public void RefreshLocalization()
    {
        OnPropertyChanged(nameof(Label));
        OnPropertyChanged(nameof(Placeholder));

        if (_options is null) return;

        // The list is rebuilt, so nothing the ComboBox still has selected is in it; without this
        // the combo can blank out on a language switch, and a reselect fires a spurious edit.
        var current = Value;
        Choices = BuildChoices();
        // Stops OnSelectedChoiceChanged from writing Value back while the selection is restored.
        _syncing = true;
        SelectedChoice = Choices.FirstOrDefault(c => c.Value == current);
        _syncing = false;
    }

    partial void OnValueChanged(string value)
    {
        if (_options is null || _syncing) return;
        _syncing = true;
        // Keeps the combo in step when Value is set in code; _syncing stops the selection echoing
        // back into Value.
        SelectedChoice = _choices.FirstOrDefault(c => c.Value == value);
        _syncing = false;
    }

    partial void OnValueChanged(string? oldValue, string newValue)
    {
        // Not guarded by _syncing, so it fires for combo picks and programmatic sets alike.
        ValueEdited?.Invoke(this, oldValue ?? "", newValue);
    }

    partial void OnSelectedChoiceChanged(ChoiceOption? value)
    {
        // A null selection, as while the list is swapped, is ignored so Value is not cleared.
        if (_options is null || _syncing || value is null) return;
        _syncing = true;
        Value = value.Value;
        _syncing = false;
    }
}
