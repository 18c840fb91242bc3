using System.Collections.ObjectModel;
using System.Collections.Specialized;
using CommunityToolkit.Mvvm.ComponentModel;
using Nfc.Core.Config;
using Nfc.Core.Localization;
using Nfc.Core.Ndef;
using Nfc.Core.Tags;

namespace Nfc.Core.Records;

/// <summary>
/// Het werkgeheugen: de records die samen op één tag komen, in volgorde.
/// </summary>
public sealed class Workspace : ObservableObject
{
    private readonly RecordTypeRegistry _registry;

    /// <param name="time">Klok van de geschiedenis (samenvoegen, zie <see cref="WorkspaceHistory"/>).</param>
    public Workspace(RecordTypeRegistry registry, TimeProvider time = null)
    {
        // Kept so that Duplicate and LoadConfig can turn a stored type id back into a record type
        // that can create new items.
        _registry = registry;
        History = new WorkspaceHistory(time);
        // The subscription is made while Items is still empty, so the first change is compared
        // against the empty _shadow list. Every later change to the list runs OnItemsChanged,
        // which records the history step and hooks the record events.
        Items.CollectionChanged += OnItemsChanged;
    }

    public RecordTypeRegistry Registry => _registry;

    public ObservableCollection<RecordItem> Items { get; } = new();

    /// <summary>Ongedaan maken en opnieuw.</summary>
    public WorkspaceHistory History { get; }

    /// <summary>De records of hun waarden zijn veranderd.</summary>
    public event EventHandler Changed;

    /// <summary>
    /// The new item is appended at the end, so OnItemsChanged records it as one InsertEdit at index
    /// Count - 1.
    /// </summary>
    public RecordItem Add(IRecordType type)
    {
        var item = type.Create();
        Items.Add(item);
        return item;
    }

    /// <summary>Meerdere records als één stap in de geschiedenis.</summary>
    public void AddRange(IEnumerable<RecordItem> items)
    {
        // Each Add raises its own collection event and InsertEdit. The batch gathers them into one
        // CompositeEdit, so a single Undo takes the whole range away. If a batch is already open,
        // these edits join the outer batch.
        using (History.BeginBatch())
        {
            foreach (var item in items)
            {
                Items.Add(item);
            }
        }
    }

    /// <summary>
    /// An item that is not in the list raises no collection event, so nothing is recorded.
    /// </summary>
    public void Remove(RecordItem item) => Items.Remove(item);

    /// <summary>
    /// Out-of-range moves are ignored rather than clamped. For example, with three items and the
    /// item at index 2, a delta of +1 gives j = 3, which is not less than Count, so nothing
    /// happens. An unknown item gives i = -1 and is also ignored.
    /// </summary>
    public void Move(RecordItem item, int delta)
    {
        var i = Items.IndexOf(item);
        var j = i + delta;
        if (i < 0 || j < 0 || j >= Items.Count) return;
        Items.Move(i, j);
    }

    /// <summary>
    /// Clearing raises a Reset event, which OnItemsChanged records as a ReplaceAllEdit holding the
    /// full list from before.
    /// </summary>
    public void Clear() => Items.Clear();

    /// <summary>Kopieert een record met dezelfde waarden, direct erachter.</summary>
    public RecordItem Duplicate(RecordItem item)
    {
        // The copy comes from the registered type rather than from the item itself. It returns
        // null when the item is not in this list or its TypeId is no longer registered.
        var i = Items.IndexOf(item);
        var type = i < 0 ? null : _registry.Find(item.TypeId);
        if (type == null) return null;

        var copy = type.Create();
        copy.SetValues(item.GetValues());
        // Inserting at i + 1 puts the copy directly after the original and records an InsertEdit
        // at that index.
        Items.Insert(i + 1, copy);
        return copy;
    }

    /// <summary>Zet een record op een plaats (na slepen); zachtjes binnen de lijst, nooit een fout.</summary>
    public void MoveTo(RecordItem item, int index)
    {
        var i = Items.IndexOf(item);
        if (i < 0 || Items.Count == 0) return;
        // The target is clamped to a valid index. With four items, an index of 10 becomes 3 and an
        // index of -2 becomes 0.
        var target = Math.Clamp(index, 0, Items.Count - 1);
        if (target != i) Items.Move(i, target);
    }

    /// <summary>Alle problemen, per record genummerd.</summary>
    public IReadOnlyList<string> Validate()
    {
        var problems = new List<string>();

        if (Items.Count == 0)
        {
            // An empty list adds this one message, and the loop below then finds nothing to
            // report.
            problems.Add(Translator.T("ws_empty"));
        }

        for (var i = 0; i < Items.Count; i++)
        {
            foreach (var problem in Items[i].Validate())
            {
                // Records are numbered from 1 here, so the record at index 0 is reported as "1.
                // <name>: <problem>".
                problems.Add($"{i + 1}. {Items[i].DisplayName}: {problem}");
            }
        }

        // BuildMirror uses only the first item whose Mirror is not None, so more than one is
        // reported as a problem.
        var mirrors = Items.Count(i => i is IMirrorItem { Mirror: not MirrorMode.None });
        if (mirrors > 1)
        {
            problems.Add(Translator.T("ws_mirror_multiple"));
        }

        return problems;
    }

    /// <summary>
    /// The records appear in the message in the same order as Items.
    /// </summary>
    public NdefMessage BuildMessage() => new(Items.Select(i => i.Build()));

    /// <summary>Of <c>null</c> als geen record dat vraagt.</summary>
    public TagMirror BuildMirror()
    {
        var index = -1;
        // The loop stops as soon as index is set, so it finds the first mirroring item.
        for (var i = 0; i < Items.Count && index < 0; i++)
        {
            if (Items[i] is IMirrorItem { Mirror: not MirrorMode.None })
            {
                index = i;
            }
        }
        if (index < 0) return null;

        var mode = ((IMirrorItem)Items[index]).Mirror;

        // TLV-kop (2 of 4 bytes) plus de records tot en met de spiegelrecord.
        var message = BuildMessage();
        // The header size follows the NDEF TLV form: a type byte plus a one-byte length below 255,
        // otherwise three length bytes. For example, a 100-byte message whose first two records
        // take 40 bytes gives 2 + 40 = 42 before TagMirror.LengthOf(mode) is subtracted.
        var recordLen = (message.ByteLength < 255 ? 2 : 4)
                      + new NdefMessage(message.Records.Take(index + 1)).ByteLength;

        return new TagMirror(mode, recordLen - TagMirror.LengthOf(mode));
    }

    /// <summary>Grootte van het bericht met TLV-omhulsel.</summary>
    public int SizeBytes() => Items.Count == 0 ? 0 : NdefTlv.Wrap(BuildMessage()).Length;

    /// <summary>
    /// Each item's values are copied into a new Dictionary, so later edits to the records do not
    /// change the returned config.
    /// </summary>
    public WorkspaceConfig ToConfig(string name = null, SeriesConfig series = null) =>
        WorkspaceConfig.Create(
            name,
            Items.Select(i => new ItemConfig(i.TypeId, new Dictionary<string, string>(i.GetValues()))),
            series);

    /// <returns>Meldingen, bijvoorbeeld records die deze versie niet kent.</returns>
    public IReadOnlyList<string> LoadConfig(WorkspaceConfig config)
    {
        var notes = new List<string>();
        var loaded = new List<RecordItem>();

        // All items are built before Items is touched. If Create or SetValues throws, the current
        // list stays as it was.
        foreach (var line in config.Items)
        {
            var type = _registry.Find(line.Type);
            if (type == null)
            {
                // A type that is not registered is skipped with a note, and the remaining items
                // still load.
                notes.Add(Translator.T("ws_unknown_type", line.Type));
                continue;
            }

            var item = type.Create();
            item.SetValues(line.Values);
            loaded.Add(item);
        }

        // The Reset from Clear and the following Adds become one CompositeEdit. Undo therefore
        // runs the InsertEdits backwards and then restores the earlier list.
        using (History.BeginBatch())
        {
            Items.Clear();
            foreach (var item in loaded) Items.Add(item);
        }
        return notes;
    }

    // De vorige stand van Items, om records aan en af te melden.
    private List<RecordItem> _shadow = new();

    /// <summary>
    /// This also runs while History applies an undo or redo. Recording is skipped then, but the
    /// subscriptions and _shadow must still follow the list.
    /// </summary>
    private void OnItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        var current = Items.ToList();
        // Comparing against the previous list unhooks removed records and hooks added ones. A
        // moved record stays in both lists and keeps its single subscription.
        foreach (var removed in _shadow.Except(current))
        {
            removed.Changed -= OnItemChanged;
            removed.FieldEdited -= OnFieldEdited;
        }
        foreach (var added in current.Except(_shadow))
        {
            added.Changed += OnItemChanged;
            added.FieldEdited += OnFieldEdited;
        }

        // Add, Remove and Move keep their indices. Reset and Replace fall back to ReplaceAllEdit,
        // which stores whole before and after lists.
        History.Record(e.Action switch
        {
            NotifyCollectionChangedAction.Add =>
                new InsertEdit(Items, e.NewStartingIndex, e.NewItems.Cast<RecordItem>().ToList()),
            NotifyCollectionChangedAction.Remove =>
                new RemoveEdit(Items, e.OldStartingIndex, e.OldItems.Cast<RecordItem>().ToList()),
            NotifyCollectionChangedAction.Move =>
                new MoveEdit(Items, e.OldStartingIndex, e.NewStartingIndex),
            _ => new ReplaceAllEdit(Items, _shadow, current),
        });

        // _shadow is replaced, never changed in place, because a ReplaceAllEdit keeps the old list
        // as its before state. It must be replaced after Record, which needs the old list.
        _shadow = current;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void OnFieldEdited(FieldModel field, string oldValue, string newValue)
    {
        // The timestamp lets consecutive FieldEdits on the same field merge within MergeWindow.
        History.Record(new FieldEdit(History, field, oldValue, newValue, History.Timestamp()));
    }

    private void OnItemChanged(object sender, EventArgs e)
    {
        Changed?.Invoke(this, EventArgs.Empty);
    }
}

/// <summary>
/// Ongedaan maken en opnieuw voor de records en hun waarden.
/// </summary>
public sealed class WorkspaceHistory
{
    /// <summary>
    /// Once more than this many steps are stored, the oldest undo step is dropped.
    /// </summary>
    public const int MaxDepth = 200;

    /// <summary>Bewerkingen van hetzelfde veld binnen dit venster worden één stap.</summary>
    public static readonly TimeSpan MergeWindow = TimeSpan.FromMilliseconds(500);

    private readonly TimeProvider _time;

    public WorkspaceHistory(TimeProvider time = null) => _time = time ?? TimeProvider.System;

    /// <summary>
    /// This is a List rather than a Stack so that Push can remove the oldest entry at index 0.
    /// </summary>
    private readonly List<IWorkspaceEdit> _undo = new();
    private readonly Stack<IWorkspaceEdit> _redo = new();

    /// <summary>
    /// This is non-null only while at least one batch is open. _batchDepth counts how many
    /// BatchScopes are still undisposed.
    /// </summary>
    private List<IWorkspaceEdit> _batch;
    private int _batchDepth;
    /// <summary>
    /// When set, the next Push may not merge into the top undo entry. It is set after Undo and
    /// Redo.
    /// </summary>
    private bool _sealTop;

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    /// <summary>Of op dit moment een herstelpunt terug- of hergedraaid wordt.</summary>
    public bool IsApplying { get; private set; }

    /// <summary>De geschiedenis is veranderd, ook door terugdraaien of opnieuw.</summary>
    public event EventHandler Changed;

    internal long Timestamp() => _time.GetTimestamp();

    /// <summary>
    /// The window slides: FieldEdit stores the newest timestamp after each merge, so edits 400 ms
    /// apart keep merging, while a gap of 600 ms starts a new step.
    /// </summary>
    internal bool IsWithinMergeWindow(long from, long to) => _time.GetElapsedTime(from, to) < MergeWindow;

    /// <summary>Legt een bewerking vast, behalve tijdens terug- of herdraaien.</summary>
    internal void Record(IWorkspaceEdit edit)
    {
        // Undo and Redo change Items and field values themselves; without this check those changes
        // would be recorded as new edits.
        if (IsApplying) return;

        if (_batch != null) _batch.Add(edit);
        else Push(edit);
    }

    /// <summary>
    /// Alles wat in de actie hoort samen: het openen van een opdracht is één
    /// sprong naar de vorige stand.
    /// </summary>
    public IDisposable BeginBatch()
    {
        // Only the outermost call creates the list, and nested calls share it.
        if (_batchDepth++ == 0) _batch = new();
        return new BatchScope(this);
    }

    public void Undo()
    {
        if (!CanUndo) return;

        var edit = _undo[^1];
        _undo.RemoveAt(_undo.Count - 1);
        Apply(edit.Undo);
        _redo.Push(edit);

        // This stops a following field edit from merging into the step just undone or redone,
        // which would make that step mean something else.
        _sealTop = true;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Redo()
    {
        if (!CanRedo) return;

        var edit = _redo.Pop();
        Apply(edit.Redo);
        _undo.Add(edit);

        _sealTop = true;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Wist alle herstelpunten.</summary>
    public void Clear()
    {
        // _sealTop and any open batch are left as they are.
        _undo.Clear();
        _redo.Clear();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void Push(IWorkspaceEdit edit)
    {
        // Een nieuwe bewerking maakt de opnieuw-stappen onbruikbaar.
        _redo.Clear();

        // Merging only extends the top entry; the redo steps cleared above are gone either way.
        if (!_sealTop && _undo.Count > 0 && _undo[^1].TryMerge(edit))
        {
            _sealTop = false;
            Changed?.Invoke(this, EventArgs.Empty);
            return;
        }

        _undo.Add(edit);
        // Removing index 0 drops the oldest step, keeping at most MaxDepth entries.
        if (_undo.Count > MaxDepth) _undo.RemoveAt(0);

        _sealTop = false;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void EndBatch()
    {
        // Only the last EndBatch pushes anything. An empty batch records nothing, and a single
        // edit is pushed without a wrapper, so it can still merge.
        if (--_batchDepth > 0) return;

        var batch = _batch;
        _batch = null;
        if (batch.Count == 1) Push(batch[0]);
        else if (batch.Count > 1) Push(new CompositeEdit(batch));
    }

    private void Apply(Action action)
    {
        // The finally block clears the flag even if an edit throws, so recording keeps working
        // afterwards.
        IsApplying = true;
        try
        {
            action();
        }
        finally
        {
            IsApplying = false;
        }
    }

    private sealed class BatchScope : IDisposable
    {
        private readonly WorkspaceHistory _history;
        private bool _done;

        public BatchScope(WorkspaceHistory history) => _history = history;

        public void Dispose()
        {
            // A second Dispose does nothing, so the batch depth is never decremented twice.
            if (_done) return;
            _done = true;
            _history.EndBatch();
        }
    }
}

/// <summary>Eén gemaakte bewerking, met zijn omgekeerde.</summary>
internal interface IWorkspaceEdit
{
    void Undo();
    void Redo();

    /// <summary>Of <paramref name="next"/> in deze bewerking opgaat; <see cref="Undo"/> draait dan beide samen terug.</summary>
    bool TryMerge(IWorkspaceEdit next) => false;
}

/// <summary>Records ingevoegd: terugdraaien haalt ze weer weg, eventuele andere records schuiven op.</summary>
internal sealed class InsertEdit : IWorkspaceEdit
{
    public InsertEdit(ObservableCollection<RecordItem> items, int index, IReadOnlyList<RecordItem> added)
    {
        _items = items;
        _index = index;
        _added = added;
    }

    private readonly ObservableCollection<RecordItem> _items;
    private readonly int _index;
    private readonly IReadOnlyList<RecordItem> _added;

    public void Undo()
    {
        // Removing at the same index works because later items shift down. With [A, X, Y, B] and
        // two items added at 1, RemoveAt(1) runs twice and leaves [A, B].
        for (var i = 0; i < _added.Count; i++) _items.RemoveAt(_index);
    }

    public void Redo()
    {
        // Inserting at ascending indices restores the original order.
        for (var i = 0; i < _added.Count; i++) _items.Insert(_index + i, _added[i]);
    }
}

internal sealed class RemoveEdit : IWorkspaceEdit
{
    public RemoveEdit(ObservableCollection<RecordItem> items, int index, IReadOnlyList<RecordItem> removed)
    {
        _items = items;
        _index = index;
        _removed = removed;
    }

    private readonly ObservableCollection<RecordItem> _items;
    private readonly int _index;
    private readonly IReadOnlyList<RecordItem> _removed;

    public void Undo()
    {
        // The removed items go back in order, starting at their old index.
        for (var i = 0; i < _removed.Count; i++) _items.Insert(_index + i, _removed[i]);
    }

    public void Redo()
    {
        // Removing the same index once per item takes the block out again because the list shifts
        // down after each removal.
        for (var i = 0; i < _removed.Count; i++) _items.RemoveAt(_index);
    }
}

internal sealed class MoveEdit : IWorkspaceEdit
{
    public MoveEdit(ObservableCollection<RecordItem> items, int from, int to)
    {
        _items = items;
        _from = from;
        _to = to;
    }

    private readonly ObservableCollection<RecordItem> _items;
    private readonly int _from;
    private readonly int _to;

    /// <summary>
    /// Swapping the indices reverses the move.
    /// </summary>
    public void Undo() => _items.Move(_to, _from);

    public void Redo() => _items.Move(_from, _to);
}

/// <summary>Elke andere verandering van de lijst (zoals leegmaken): de hele stand ervoor en erna.</summary>
internal sealed class ReplaceAllEdit : IWorkspaceEdit
{
    public ReplaceAllEdit(
        ObservableCollection<RecordItem> items,
        IReadOnlyList<RecordItem> before,
        IReadOnlyList<RecordItem> after)
    {
        _items = items;
        _before = before;
        _after = after;
    }

    private readonly ObservableCollection<RecordItem> _items;
    private readonly IReadOnlyList<RecordItem> _before;
    private readonly IReadOnlyList<RecordItem> _after;

    public void Undo() => Set(_before);
    public void Redo() => Set(_after);

    private void Set(IReadOnlyList<RecordItem> content)
    {
        // Clear and Add raise collection events, which OnItemsChanged does not record because
        // IsApplying is true during Undo and Redo.
        _items.Clear();
        foreach (var item in content) _items.Add(item);
    }
}

internal sealed class FieldEdit : IWorkspaceEdit
{
    public FieldEdit(WorkspaceHistory history, FieldModel target, string oldValue, string newValue, long timestamp)
    {
        _history = history;
        _target = target;
        _oldValue = oldValue;
        _newValue = newValue;
        _lastTimestamp = timestamp;
    }

    private readonly WorkspaceHistory _history;
    private readonly FieldModel _target;
    private readonly string _oldValue;
    private string _newValue;
    private long _lastTimestamp;

    public void Undo() => _target.Value = _oldValue;
    public void Redo() => _target.Value = _newValue;

    public bool TryMerge(IWorkspaceEdit next)
    {
        // A merge needs the same FieldModel instance and a gap under MergeWindow since the last
        // merged edit.
        if (next is not FieldEdit e || !ReferenceEquals(e._target, _target) || !_history.IsWithinMergeWindow(_lastTimestamp, e._lastTimestamp)) return false;

        // _oldValue stays at the first edit's value, so Undo restores the value from before the
        // whole run of typing.
        _newValue = e._newValue;
        _lastTimestamp = e._lastTimestamp;
        return true;
    }
}

/// <summary>Meerdere stappen als één; terugdraaien gaat in omgekeerde volgorde.</summary>
internal sealed class CompositeEdit : IWorkspaceEdit
{
    public CompositeEdit(IReadOnlyList<IWorkspaceEdit> edits) => _edits = edits;

    private readonly IReadOnlyList<IWorkspaceEdit> _edits;

    public void Undo()
    {
        // Later edits are undone first so that the indices stored in earlier edits are valid again
        // when they run.
        for (var i = _edits.Count - 1; i >= 0; i--) _edits[i].Undo();
    }

    public void Redo()
    {
        foreach (var e in _edits) e.Redo();
    }
}
