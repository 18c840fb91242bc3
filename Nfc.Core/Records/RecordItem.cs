using CommunityToolkit.Mvvm.ComponentModel;
using Nfc.Core.Localization;
using Nfc.Core.Ndef;

namespace Nfc.Core.Records;

/// <summary>
/// Eén record in het werkgeheugen: wat je getikt of gekozen hebt, als rijen
/// met velden. Deze waarden zijn het wat naar de kaart gaat.
/// </summary>
public abstract class RecordItem : ObservableObject, ILocalizable
{
    private readonly Dictionary<string, FieldModel> _byKey;

    protected RecordItem(string typeId, string displayNameKey, IReadOnlyList<FieldRow> rows)
    {
        TypeId = typeId;
        _displayNameKey = displayNameKey;
        Rows = rows;
        // ToDictionary throws ArgumentException on a repeated key, so field keys must be unique
        // across all rows of one record.
        _byKey = rows.SelectMany(r => r.Fields).ToDictionary(f => f.Key);
        foreach (var field in _byKey.Values)
        {
            field.PropertyChanged += OnFieldPropertyChanged;
            field.ValueEdited += (f, old, value) => FieldEdited?.Invoke(f, old, value);
        }
        Translator.Subscribe(this);
    }

    private readonly string _displayNameKey;
    public string DisplayName => Translator.T(_displayNameKey);

    public void RefreshLocalization()
    {
        OnPropertyChanged(nameof(DisplayName));
        OnPropertyChanged(nameof(Summary));
        OnPropertyChanged(nameof(ErrorText));
    }

    /// <summary>Stabiele id voor opslaan en zoeken. Verander hem niet.</summary>
    public string TypeId { get; }

    public IReadOnlyList<FieldRow> Rows { get; }

    /// <summary>De record zoals hij op de kaart komt.</summary>
    public abstract NdefRecord Build();

    /// <summary>Een veld is bewerkt (tikken of keuze).</summary>
    public event EventHandler Changed;

    /// <summary>
    /// Een veld kreeg een nieuwe waarde: het veld, de oude en de nieuwe waarde,
    /// voor de geschiedenis.
    /// </summary>
    public event Action<FieldModel, string, string> FieldEdited;

    /// <returns>Leeg als alles klopt.</returns>
    public virtual IReadOnlyList<string> Validate() => Array.Empty<string>();

    public virtual string Summary => "";
    public virtual string PreviewText => "";

    /// <summary>
    /// ErrorText and HasErrors rerun Validate on every read. Nothing is cached.
    /// </summary>
    public string ErrorText => string.Join(Environment.NewLine, Validate());
    public bool HasErrors => Validate().Count > 0;

    /// <summary>Wat er op een telefoon gebeurt. Null wanneer de waarden niet kloppen.</summary>
    public virtual PhoneBehavior PhoneBehavior
    {
        get
        {
            // Build is only called on valid values. NfcException and ArgumentException from Build
            // give null; any other exception still propagates.
            if (Validate().Count > 0) return null;
            try { return PhoneBehaviors.Describe(Build()); }
            catch (NfcException) { return null; }
            catch (ArgumentException) { return null; }
        }
    }

    /// <summary>
    /// An unknown key throws KeyNotFoundException. A null value is read as "".
    /// </summary>
    protected string Get(string key) => _byKey[key].Value ?? "";
    protected void Set(string key, string value) => _byKey[key].Value = value;

    public IReadOnlyDictionary<string, string> GetValues() =>
        _byKey.ToDictionary(kv => kv.Key, kv => kv.Value.Value ?? "");

    /// <summary>
    /// Keys in values that match no field are ignored. Missing text fields are cleared, and missing
    /// choice fields keep their current value.
    /// </summary>
    public void SetValues(IReadOnlyDictionary<string, string> values)
    {
        foreach (var (key, field) in _byKey)
        {
            if (values.TryGetValue(key, out var v))
            {
                field.Value = v;
            }
            else if (!field.IsChoice)
            {
                field.Value = ""; // keuzevelden houden hun standaardwaarde
            }
        }
    }

    /// <summary>
    /// Any property change on any field re-raises the derived properties and Changed. PhoneBehavior
    /// is not among them.
    /// </summary>
    private void OnFieldPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        OnPropertyChanged(nameof(Summary));
        OnPropertyChanged(nameof(PreviewText));
        OnPropertyChanged(nameof(ErrorText));
        OnPropertyChanged(nameof(HasErrors));
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
