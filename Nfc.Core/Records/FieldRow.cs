/*
 * Holds a fixed list of field models laid out as one row, with an optional heading. The heading's
 * text is looked up from a string-table key, and the row raises a change for it whenever the
 * translator notifies it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Nfc.Core.Localization;

namespace Nfc.Core.Records;

/// <summary>A row of one or more fields, optionally with a group heading above it.</summary>
public sealed class FieldRow : ObservableObject, ILocalizable
{
    readonly string? _headerKey;

    public FieldRow(string? headerKey, IReadOnlyList<FieldModel> fields)
    {
        _headerKey = headerKey;
        Fields = fields;
        Translator.Subscribe(this);
    }

    public IReadOnlyList<FieldModel> Fields { get; }
    /// <summary>
    /// A null or empty key means no heading, so Header stays null instead of translating an empty
    /// key.
    /// </summary>
    public string? Header => string.IsNullOrEmpty(_headerKey) ? null : Translator.T(_headerKey);
    public bool HasHeader => !string.IsNullOrEmpty(_headerKey);

    public void RefreshLocalization() => OnPropertyChanged(nameof(Header));

    public static FieldRow Of(params FieldModel[] fields) => new(null, fields);
    public static FieldRow Of(string headerKey, params FieldModel[] fields) => new(headerKey, fields);
}
