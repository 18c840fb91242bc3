using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Nfc.Batch;
using Avalonia;
using App.Avalonia.Signals;
using Nfc.Core;
using Nfc.Core.Diagnostics;
using Nfc.Core.Ndef;
using Nfc.Core.Localization;
using Nfc.Core.Records;
using Nfc.Core.Signals;
using Nfc.Core.Tags;
using Nfc.Records;
using Nfc.Reader.Hid;
using Nfc.Reader.Pcsc;

namespace App.Avalonia.ViewModels;

/// <summary>
/// Ana pencerenin durumu: okuyucu seçimi, kayıt listesi ve bunlara bağlı durum.
/// </summary>
public partial class MainViewModel : ObservableObject
{
    private CancellationTokenSource? _cts;
    private bool _isValid;

    // --- dil ---
    [ObservableProperty]
    private LanguageInfo? _selectedLanguage;

    private string? _appliedDefaultPassword;

    [ObservableProperty]
    private string _readerStatus = "";
    [ObservableProperty]
    private string _readerPlaceholder = "";

    // Readers değişince HasReaders/HasMultipleReaders de bildirilir
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasReaders), nameof(HasMultipleReaders))]
    private IReadOnlyList<string> _readers = Array.Empty<string>();

    private readonly SignalService _signals;
    private SignalSettings _signalSettings = default;
    private int _retries; // ayarlardaki yeniden deneme sayısı (0–5)
    private string _readyText;

    [ObservableProperty]
    private string? _selectedReader;
    private bool _refreshingReaders; // listeyi yenilerken sahte seçimleri yoksay
    private string? _unsupportedReader; // desteklenmeyen USB NFC okuyucusunun adı

    // --- oluşturma ---
    [ObservableProperty]
    private IReadOnlyList<IRecordType> _recordTypes = Array.Empty<IRecordType>();

    [ObservableProperty]
    private IRecordType? _selectedType;

    [ObservableProperty]
    private bool _isWorkspaceEmpty = true;

    [ObservableProperty]
    private string _previewText = "";

    [ObservableProperty]
    private string _sizeText = "";

    [ObservableProperty]
    private IReadOnlyList<TagFit> _tagFits = Array.Empty<TagFit>();

    [ObservableProperty]
    private double _sizePercent;

    [ObservableProperty]
    private bool _fits = true;

    [ObservableProperty]
    private string _validationText = "";

    [ObservableProperty]
    private bool _isSeries;

    [ObservableProperty]
    private bool _unlimited;

    [ObservableProperty]
    private decimal _count = 10;

    [ObservableProperty]
    private bool _wipeBeforeWrite;

    private BatchProgress? _lastProgress;
    private string _verbKey = "verb_programmed";
    private bool _updatingProtection;

    // --- koruma ---
    [ObservableProperty]
    private bool _protectWritePassword;

    [ObservableProperty]
    private bool _protectReadPassword;

    [ObservableProperty]
    private bool _protectPermanentLock;

    [ObservableProperty]
    private bool _enableCounter;

    [ObservableProperty]
    private bool _protectCounterWithPassword;

    [ObservableProperty]
    private bool _lockConfiguration;

    [ObservableProperty]
    private string _password = "";

    [ObservableProperty]
    private bool _revealPassword;

    [ObservableProperty]
    private string _readPassword = "";

    [ObservableProperty]
    private bool _revealReadPassword;

    [ObservableProperty]
    private decimal _authPage = 4;

    [ObservableProperty]
    private decimal _authLimit;

    [ObservableProperty]
    private string _pack = "";

    // --- durum ---
    [NotifyCanExecuteChangedFor(nameof(StartCommand), nameof(ReadTagCommand), nameof(StopCommand),
        nameof(ClearTagsCommand), nameof(RemovePasswordCommand), nameof(DisableCounterCommand),
        nameof(ProtectTagsCommand), nameof(ReadMemoryCommand), nameof(CloneDumpCommand),
        nameof(UndoCommand), nameof(RedoCommand))]
    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(SucceededText))]
    private int _succeeded;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(FailedText))]
    private int _failed;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(SkippedText))]
    private int _skipped;

    [ObservableProperty]
    private double _targetPercent;

    [ObservableProperty]
    private string _stateText = "";

    [ObservableProperty]
    private string _counterText = "";

    public ObservableCollection<string> Log { get; } = new();

    private bool _userStopped;

    [ObservableProperty]
    private int _selectedTabIndex;

    private DispatcherTimer? _flashTimer;

    [ObservableProperty]
    private bool _flashSucceeded;

    [ObservableProperty]
    private bool _flashSkipped;

    [ObservableProperty]
    private bool _flashFailed;

    [ObservableProperty]
    private string _readInfo = "";

    [ObservableProperty]
    private string _readContent = "";

    [ObservableProperty]
    private string _readTabPassword = "";

    [ObservableProperty]
    private bool _revealReadTabPassword;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AddReadToWorkspaceCommand), nameof(AddReadAsRawToWorkspaceCommand))]
    private bool _hasReadItems;

    private List<RecordItem> _readItems = new();
    private List<NdefRecord> _readRecords = new();
    private string _savedJson = "";

    public ObservableCollection<string> RecentFiles { get; } = new();

    // --- dosya ---
    [ObservableProperty, NotifyPropertyChangedFor(nameof(WindowTitle), nameof(CurrentFileName))]
    private string? _currentFile;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(WindowTitle))]
    private bool _isDirty;

    private bool _filesReady;

    // --- bellek / klon ---
    private TagMemoryImage? _image;
    private TagInfo? _imageTagInfo;
    private string? _imageSource;
    private byte[]? _cloneData;

    [ObservableProperty]
    private double _memoryProgress;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(CloneDumpCommand))]
    private bool _hasImage;

    [ObservableProperty]
    private bool _continuousRead;

    [ObservableProperty]
    private bool _demoTooBig;

    private string? _customKeyFileName;
    private bool _loadingKeySettings;

    [ObservableProperty]
    private bool _hasCustomKeyFile;

    [ObservableProperty]
    private bool _hasMifareSectors;

    [ObservableProperty]
    private int _inspectorPaneIndex;

    [ObservableProperty]
    private bool _hasPhonePreview;

    public ObservableCollection<MemoryRow> MemoryRows { get; } = new();

    [ObservableProperty]
    private string _inspectorInfo = "";

    public ObservableCollection<ReadHistoryEntry> ReadHistory { get; } = new();

    private IReadOnlyList<byte[]> _customKeys = Array.Empty<byte[]>();

    [ObservableProperty]
    private bool _useKeyDictionary = true;

    [ObservableProperty]
    private string _keyDictionaryInfo = "";

    public ObservableCollection<MifareSectorRow> MifareSectors { get; } = new();

    [ObservableProperty]
    private IReadOnlyList<PhoneRow> _phoneRows = Array.Empty<PhoneRow>();

    [ObservableProperty]
    private IReadOnlyList<string> _phoneNotes = Array.Empty<string>();

    public Workspace Workspace { get; }

    public MainViewModel()
    {
        var registry = new RecordTypeRegistry(BuiltInRecordTypes.All);
        _selectedLanguage = Languages.FirstOrDefault(l => l.Code == Translator.Instance.Language) ?? Languages[0];
        _readyText = Translator.T("st_ready");
        _stateText = _readyText; // başlangıçta "hazır" göster

        Translator.Instance.LanguageChanged += (_, _) => OnLanguageChanged();
        Workspace = new Workspace(registry);
        Workspace.Changed += (_, _) => Refresh();
        Workspace.History.Changed += (_, _) =>
        {
            UndoCommand.NotifyCanExecuteChanged();
            RedoCommand.NotifyCanExecuteChanged();
        };
        RecordTypes = registry.Types.ToList();
        SelectedType = registry.Types[0];
        Refresh();
        _signals = new SignalService(() => _signalSettings, SoundPlayers.Shared,
            () => AcsReaderSignal.TryCreate(SelectedReader));
        ApplySettings(announce: false);
        RefreshReader();
        InitLicense();
        InitFiles();
        InitKeyDictionary();
        AppLog.Shared.Info("App", $"Started NFC Tag Creator Studio {AppInfo.Version}; reader={SelectedReader ?? "none"}");
    }

    public IReadOnlyList<LanguageInfo> Languages => Translator.Languages;

    /// <summary>Kayıtlı ayarları yeniden okuyup uygular.</summary>
    public void ApplySettings(bool announce = true)
    {
        var s = AppSettings.Load();
        AppLog.Shared.ConfigureDirectory(s.LogDirectory);
        AppLog.Shared.EnableFileLogging(s.LogEnabled);
        _signalSettings = s.Signals; // servis ayarları her seferinde buradan okur
        _retries = Math.Clamp(s.Retries, 0, 5);
        // Varsayılan parola varsa uygula; kaldırıldıysa ve alan hâlâ eski
        // varsayılanı tutuyorsa temizle (elle yazılan parolaya dokunma).
        var pw = s.ActiveDefaultPassword;
        if (pw != null)
        {
            Password = pw;
            RevealPassword = false; // varsayılan gizli gelsin
        }
        else if (_appliedDefaultPassword != null && Password == _appliedDefaultPassword)
            Password = "";
        _appliedDefaultPassword = pw;
        if (announce)
            StateText = Translator.T("set_saved");
    }

    private void OnLanguageChanged()
    {
        // Tür adları dile bağlı: listeyi yenile, seçili türü koru.
        var type = SelectedType;
        RecordTypes = Workspace.Registry.Types.ToList();
        SelectedType = type;
        var wasReady = StateText == _readyText; // (okuyucu sonucu durmuş olabilir — elleme!)
        _readyText = Translator.T("st_ready");
        if (wasReady) StateText = _readyText;
        RefreshReader(); // okuyucu durum satırı eski dilde kalıyordu
        Refresh();       // önizleme/validasyon metinleri eski dilde kalıyordu
        OnPropertyChanged(nameof(ProtectionInfo));
        OnPropertyChanged(nameof(WindowTitle));
        OnPropertyChanged(nameof(LicensedToText));
        OnPropertyChanged(nameof(DemoLimitText));
        OnPropertyChanged(nameof(SucceededText));
        OnPropertyChanged(nameof(FailedText));
        OnPropertyChanged(nameof(SkippedText));
        if (_lastProgress != null)
            ShowProgress(_lastProgress); // ilerleme metni de yeni dilde
        RefreshInspectorTexts(); // inceleme metinleri de yeni dilde
    }

    public bool HasReaders => _readers.Count > 0;
    public bool HasMultipleReaders => _readers.Count > 1;

    private void UpdateReaderStatus()
    {
        ReaderStatus = _selectedReader != null
            ? Translator.T("vm_reader_found", _selectedReader)
            : _unsupportedReader != null
                ? Translator.T("vm_reader_unsupported", _unsupportedReader)
            : Translator.T("vm_reader_none");
        ReaderPlaceholder = _unsupportedReader != null
            ? Translator.T("ui_reader_unsupported_short", _unsupportedReader)
            : Translator.T("ui_reader_none_short");
    }

    /// <summary>
    /// Okuyucu bulunamadığında: bağlı USB aygıtlarından biri desteklenmeyen bir NFC
    /// okuyucusu mu? Varsa adlarını döndürür, böylece durum satırı bunu açıkça bildirir.
    /// </summary>
    private static string? FindUnsupportedReader()
    {
        try
        {
            var devices = UsbInventory.FindUnsupportedNfcReaders();
            foreach (var device in devices)
                AppLog.Shared.Info("Reader",
                    $"Unsupported NFC reader detected: {device.Classification.Name} – {device.Classification.Note}");
            return devices.Count > 0
                ? string.Join(", ", devices.Select(d => d.Classification.Name))
                : null;
        }
        catch (Exception ex)
        {
            AppLog.Shared.Error("Reader", "USB inventory failed", ex);
            return null;
        }
    }

    [RelayCommand]
    private void RefreshReader()
    {
        _refreshingReaders = true;
        try
        {
            var readers = PcscReader.ListReaders();
            var current = SelectedReader;
            var remembered = AppSettings.Load().LastReader;
            _unsupportedReader = readers.Count == 0 ? FindUnsupportedReader() : null;
            Readers = readers;
            SelectedReader = current != null && readers.Contains(current) ? current
                : remembered != null && readers.Contains(remembered) ? remembered
                : PcscReader.FindDefaultReaderName(readers);
            UpdateReaderStatus();
        }
        catch (Exception ex)
        {
            Readers = Array.Empty<string>();
            SelectedReader = null;
            _unsupportedReader = FindUnsupportedReader();
            ReaderStatus = _unsupportedReader != null
                ? Translator.T("vm_reader_unsupported", _unsupportedReader)
                : Translator.T("vm_reader_service", ex.Message);
            ReaderPlaceholder = _unsupportedReader != null
                ? Translator.T("ui_reader_unsupported_short", _unsupportedReader)
                : Translator.T("ui_reader_none_short");
            AppLog.Shared.Error("Reader", "Failed to list PC/SC readers", ex);
        }
        finally { _refreshingReaders = false; }
    }

    // --- oluşturma komutları ---

    [RelayCommand]
    private void AddItem()
    {
        if (SelectedType != null)
            Workspace.Add(SelectedType);
    }

    [RelayCommand]
    private void RemoveItem(RecordItem? item)
    {
        if (item != null)
            Workspace.Remove(item);
    }

    [RelayCommand]
    private void DuplicateItem(RecordItem? item)
    {
        if (item != null)
            Workspace.Duplicate(item);
    }

    [RelayCommand]
    private void MoveUp(RecordItem? item)
    {
        if (item != null)
            Workspace.Move(item, -1);
    }

    [RelayCommand]
    private void MoveDown(RecordItem? item)
    {
        if (item != null)
            Workspace.Move(item, 1);
    }

    [RelayCommand]
    private void ClearWorkspace()
    {
        Workspace.Clear();
    }

    private bool CanUndo() => !IsBusy && Workspace.History.CanUndo;
    private bool CanRedo() => !IsBusy && Workspace.History.CanRedo;

    [RelayCommand(CanExecute = nameof(CanUndo))]
    private void Undo() => Workspace.History.Undo();

    [RelayCommand(CanExecute = nameof(CanRedo))]
    private void Redo() => Workspace.History.Redo();

    // --- önizleme ve boyut ---

    private void Refresh()
    {
        IsWorkspaceEmpty = Workspace.Items.Count == 0;

        var issues = Workspace.Validate();
        _isValid = issues.Count == 0;
        ValidationText = Workspace.Items.Count == 0
            ? ""
            : string.Join(Environment.NewLine, issues);

        PreviewText = string.Join(Environment.NewLine + Environment.NewLine,
            Workspace.Items.Select((it, i) =>
                $"── {i + 1}. {it.DisplayName} ──{Environment.NewLine}{it.PreviewText}"));

        int size;
        try { size = Workspace.SizeBytes(); }
        catch { size = 0; } // geçersiz kaydın boyutu ölçülemez (validasyon uyarısı üstte)

        SizeText = Translator.T("vm_size", size, Workspace.Items.Count);
        TagFits = KnownTags
            .Select(k => new TagFit(k.Name, k.Capacity, size <= k.Capacity))
            .ToList();
        SizePercent = Math.Min(100, size * 100.0 / DefaultCapacity);
        Fits = size <= DefaultCapacity;
        RefreshDemoLimit(size);

        StartCommand.NotifyCanExecuteChanged();
        // Telefon önizlemesi her değişiklikte yeniden kurulur.
        RefreshPhonePreview();
        UpdateDirty(); // kaydedilmemiş değişiklik işaretini güncelle
    }

    // Geçerli her kayıt için telefon satırı; notlar tüm mesaja ait.
    private void RefreshPhonePreview()
    {
        var rows = Workspace.Items.Select(it => it.PhoneBehavior is { } b ? new PhoneRow(it.DisplayName, b) : null).OfType<PhoneRow>().ToList();
        PhoneRows = rows;
        PhoneNotes = PhoneBehaviors.MessageNotes(rows.Select(r => r.Behavior).ToList()).Select(k => Translator.T(k)).ToList();
        HasPhonePreview = rows.Count > 0;
    }
}
