using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.ComponentModel;
using App.Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using global::Avalonia.Threading;
using Nfc.Batch;
using Nfc.Core;
using Nfc.Core.Config;
using Nfc.Core.Diagnostics;
using Nfc.Core.Licensing;
using Nfc.Core.Ndef;
using Nfc.Core.Records;
using Nfc.Core.Signals;
using Nfc.Licensing;
using Nfc.Core.Tags;
using Nfc.Core.Localization;
using Nfc.Records;
using Nfc.Reader.Hid;
using Nfc.Reader.Pcsc;
using Nfc.Tags;

namespace App.Avalonia.ViewModels;

/// <summary>Hlavní okno: tvorba štítků (workspace), čtení, prohlížeč paměti.</summary>
public partial class MainViewModel : ObservableObject
{
    // ── přečtený obsah ────────────────────────────────────────────────────

    [RelayCommand(CanExecute = nameof(HasReadItems))]
    private void AddReadToWorkspace()
    {
        Workspace.AddRange(_readItems);
        StateText = Translator.T("rd_added", _readItems.Count);
        ClearRead();
    }

    [RelayCommand(CanExecute = nameof(HasReadItems))]
    private void AddReadAsRawToWorkspace()
    {
        Workspace.AddRange(_readRecords.Select(RawItem.FromRecord));
        StateText = Translator.T("rd_added", _readRecords.Count);
        ClearRead();
    }

    private void ClearRead()
    {
        _readItems = [];
        _readRecords = [];
        HasReadItems = false;
    }

    /// <summary>Čitelný popis NDEF zprávy, záznam po záznamu.</summary>
    private static string Describe(NdefMessage? m)
    {
        if (m is null) return Translator.T("rd_empty");
        var nl = Environment.NewLine;
        return string.Join(nl + nl, m.Records.Select((r, i) =>
        {
            var head = Translator.T("rd_record", i + 1, r.Tnf, r.TypeAsString, r.Payload.Length);
            if (r.TryGetText(out var text, out var lang)) return head + nl + Translator.T("rd_text", lang, text);
            if (r.TryGetUri(out var uri)) return head + nl + "URI: " + uri;
            if (r.Tnf == Tnf.MimeMedia && r.TypeAsString.Contains("vcard", StringComparison.OrdinalIgnoreCase))
                return head + nl + Encoding.UTF8.GetString(r.Payload);
            return head;
        }));
    }

    // ── soubor „projektu“ ─────────────────────────────────────────────────

    public string CurrentFileName => CurrentFile is null ? Translator.T("file_untitled") : Path.GetFileName(CurrentFile);

    /// <summary>Titulek okna — jméno souboru a *, když je neuložené.</summary>
    public string WindowTitle => $"{(IsDirty ? "*" : "")}{CurrentFileName} – NFC Tag Creator Studio {AppInfo.Version}{(IsDemo ? " (DEMO)" : "")}";

    /// <summary>Jméno pro dialog Uložit jako — bez adresáře.</summary>
    public string SuggestedFileName => CurrentFile is null ? Translator.T("file_default_name") : Path.GetFileNameWithoutExtension(CurrentFile);

    /// <summary>Nastaví workspace jako právě uložený.</summary>
    private void MarkSaved()
    {
        _savedJson = ExportJson();
        IsDirty = false;
    }

    private void InitFiles()
    {
        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(IsSeries) or nameof(Count) or nameof(Unlimited)
                or nameof(WipeBeforeWrite) or nameof(SelectedProtectionKind))
                UpdateDirty();
        };
        var settings = AppSettings.Load();
        SetRecent(settings.RecentFiles);
        RestoreSession(settings);
        _filesReady = true;
        UpdateDirty();
    }

    private void UpdateDirty()
    {
        if (!_filesReady) return;
        IsDirty = ExportJson() != _savedJson;
        // Autosave i během práce: krátce po poslední změně (neuložená práce přežije i pád programu).
        _autosaveTimer ??= new DispatcherTimer(TimeSpan.FromSeconds(2), DispatcherPriority.Background, (_, _) => { _autosaveTimer!.Stop(); SaveSession(); });
        _autosaveTimer.Stop();
        _autosaveTimer.Start();
    }

    private DispatcherTimer? _autosaveTimer;

    /// <summary>Nový, prázdný štítek; vyprázdní i historii.</summary>
    public void NewWorkspace()
    {
        Workspace.Clear();
        Workspace.History.Clear();
        CurrentFile = null;
        MarkSaved();
        StateText = Translator.T("file_new_done");
    }

    /// <summary>Načte workspace ze souboru; <c>false</c>, když obsah nejde načíst. Vyprázdní historii.</summary>
    public bool OpenFile(string? path, string json)
    {
        if (!ImportJson(json)) return false;
        Workspace.History.Clear();
        CurrentFile = path;
        MarkSaved();
        if (path is not null) AddRecent(path);
        return true;
    }

    public void SavedTo(string? path, string displayName)
    {
        CurrentFile = path ?? CurrentFile;
        MarkSaved();
        if (path is not null) AddRecent(path);
        StateText = Translator.T("file_saved", displayName);
    }

    // ── nedávné soubory ───────────────────────────────────────────────────

    private void SetRecent(IEnumerable<string> files)
    {
        RecentFiles.Clear();
        foreach (var f in files.Take(Nfc.Core.Config.RecentFiles.Max)) RecentFiles.Add(f);
    }

    /// <summary>Připnutí souboru na začátek seznamu (stejnou cestu nahradí).</summary>
    private void AddRecent(string path)
    {
        var list = Nfc.Core.Config.RecentFiles.Push(RecentFiles, path);
        SetRecent(list);
        AppSettings.Update(s => s.RecentFiles = list);
    }

    /// <summary>Soubor ze seznamu nedávných se nenašel — odebere se ze seznamu.</summary>
    public void RemoveRecent(string path)
    {
        var list = Nfc.Core.Config.RecentFiles.Remove(RecentFiles, path);
        SetRecent(list);
        AppSettings.Update(s => s.RecentFiles = list);
        StateText = Translator.T("file_not_found", path);
    }

    public void ClearRecent()
    {
        SetRecent(Array.Empty<string>());
        AppSettings.Update(s => s.RecentFiles = new List<string>());
    }

    // ── obnova relace po spuštění ─────────────────────────────────────────

    /// <summary>
    /// Uloží workspace jako autosave spolu s otevřeným souborem a tím, zda byly změny
    /// neuložené — takže <c>IsDirty</c> po dalším spuštění zůstane.
    /// </summary>
    public void SaveSession(bool discardChanges = false)
    {
        if (!AppSettings.Load().AutosaveEnabled)
        {
            // Bez autosave se případný starý autosave smaže a relace se neobnovuje.
            AppSettings.DeleteAutosave();
            AppSettings.Update(s => { s.AutosaveFile = null; s.AutosaveDirty = false; });
            return;
        }
        // Při zavření zrušených změn se ukládá původní obsah souboru.
        var discard = discardChanges && IsDirty;
        AppSettings.WriteAutosave(discard ? _savedJson : ExportJson());
        var file = CurrentFile;
        var dirty = !discard && IsDirty;
        AppSettings.Update(s => { s.AutosaveFile = file; s.AutosaveDirty = dirty; });
    }

    private void RestoreSession(AppSettings settings)
    {
        string? json;
        if (!settings.AutosaveEnabled || (json = AppSettings.ReadAutosave()) is null)
        {
            MarkSaved();
            return;
        }
        try
        {
            ApplyConfig(WorkspaceConfigSerializer.Parse(json));
        }
        catch (NfcException)
        {
            MarkSaved();
            return;
        }
        Workspace.History.Clear();
        CurrentFile = settings.AutosaveFile;
        if (!settings.AutosaveDirty)
        {
            MarkSaved();
            return;
        }
        // Dosavadní obsah souboru je základ pro IsDirty; soubor smazaný mezitím = vše nové.
        _savedJson = "";
        try
        {
            if (CurrentFile is not null && File.Exists(CurrentFile)) _savedJson = File.ReadAllText(CurrentFile);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        IsDirty = true;
    }

    /// <summary>Vizitky ze souboru .vcf přidá do workspace.</summary>
    public void ImportVcf(string text, string fileName)
    {
        var contacts = VCardParser.ParseAll(text);
        if (contacts.Count == 0) { StateText = Translator.T("vcf_none", fileName); return; }
        Workspace.AddRange(contacts.Select(m => { var c = new ContactItem(); c.LoadModel(m); return c; }));
        StateText = Translator.T("vcf_imported", contacts.Count, fileName);
    }

    /// <summary>Návrh názvu pro uložení dumpu: UID štítku + datum.</summary>
    public string DumpFileName => _image is { } im
        ? $"dump_{(im.Uid.Length > 0 ? im.UidHex : "tag")}_{DateTime.Now:yyyyMMdd_HHmmss}"
        : "dump";

    /// <summary>Přečte paměť štítku položeného na čtečku a zobrazí ji v prohlížeči.</summary>
    [RelayCommand(CanExecute = nameof(CanRead))]
    private async Task ReadMemoryAsync()
    {
        _cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        _userStopped = false;
        IsBusy = true;
        StateText = Translator.T("st_place");
        MemoryProgress = 0;
        // Slovník se vezme hned v UI vláknu — během čtení ho mohl uživatel změnit nebo vypnout.
        var dictionary = ActiveKeyDictionary;
        try
        {
            using var reader = new PcscReader(SelectedReader);
            var progress = new Progress<double>(p =>
                Dispatcher.UIThread.Post(() => { if (!_userStopped) MemoryProgress = p * 100; }));
            var ct = _cts.Token;
            var (image, info) = await Task.Run(() => TagReader.ReadProtectedAsync(reader, progress, ct, dictionary));
            ShowImage(image, info, null);
            StateText = Translator.T("insp_read_done", image.UnitCount, image.Readable.Count(r => !r));
            _signals.Notify(SignalKind.Success);
        }
        catch (OperationCanceledException)
        {
            StateText = _userStopped ? Translator.T("st_stopped") : Translator.T("rd_timeout");
        }
        catch (NfcException ex)
        {
            StateText = Translator.T("vm_error", ex.Message);
            _signals.Notify(SignalKind.Error);
        }
        catch (Exception ex) { StateText = Translator.T("vm_reader_error", ex.Message); } // čtečka vypadla za jízdy
        finally
        {
            IsBusy = false;
            _cts?.Dispose();
            _cts = null;
        }
    }

    /// <summary>Načte dump ze souboru (.json nebo .bin) do prohlížeče; chybu ohlásí ve stavovém řádku.</summary>
    public void LoadDump(string fileName, byte[] content)
    {
        try
        {
            var image = fileName.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
                ? TagDumpFile.FromJson(Encoding.UTF8.GetString(content))
                : TagDumpFile.FromBin(content);
            ShowImage(image, null, fileName);
            StateText = Translator.T("insp_loaded", fileName);
        }
        catch (NfcException ex) { StateText = Translator.T("insp_file_failed", ex.Message); }
    }

    /// <summary>Aktuální dump jako JSON, pro export z prohlížeče.</summary>
    public string DumpJson() => TagDumpFile.ToJson(_image ?? throw new InvalidOperationException("No dump."));

    /// <summary>Jako BIN dump (<see cref="TagDumpFile"/>), pro export z prohlížeče.</summary>
    public byte[] DumpBin() => TagDumpFile.ToBin(_image ?? throw new InvalidOperationException("No dump."));

    private bool CanCloneDump() => !IsBusy && HasImage;

    /// <summary>Klonování dumpu na štítky hromadným zápisem.</summary>
    [RelayCommand(CanExecute = nameof(CanCloneDump))]
    private async Task CloneDumpAsync()
    {
        if (_image is null) return;
        if (!_image.UserDataComplete)
        {
            StateText = Translator.T("insp_clone_incomplete");
            return;
        }
        if (!TryGetBatchPassword(false, out var password, out _)) return;

        var data = _image.CloneStream();
        if (!await EnsureDemoAllowsAsync(data.Length, false)) return;
        var what = IsSeries
            ? (Unlimited ? Translator.T("what_every_tag") : Translator.T("what_n_tags", (int)Count))
            : Translator.T("what_this_tag");
        if (Confirm is not null && !await Confirm(Translator.T("confirm_clone", data.Length, what), Translator.T("confirm_clone_yes")))
            return;

        _cloneData = data;
        await RunBatchAsync(BatchOperation.Clone, password, null);
    }

    private void ShowImage(TagMemoryImage image, TagInfo? info, string? source)
    {
        _image = image;
        _imageTagInfo = info;
        _imageSource = source;
        MemoryRows.Clear();
        for (var i = 0; i < image.UnitCount; i++) MemoryRows.Add(MemoryRow.From(image, i));
        HasImage = true;
        MemoryProgress = 100;
        InspectorInfo = BuildInspectorInfo();
        BuildMifareSectors();
    }

    private string BuildInspectorInfo()
    {
        if (_image is not { } im) return "";
        var info = _imageTagInfo;
        var sb = new StringBuilder();

        sb.AppendLine(Translator.T("insp_type", im.TagType));
        // Čip může být rozpoznaný přesněji než obecný typ štítku.
        if (info?.Chip is { } chip && chip.Name != im.TagType)
            sb.AppendLine(Translator.T("insp_chip", chip.Name));
        var advanced = AdvancedFeaturesAvailable;
        if (im.ChipVersion is { } cv) sb.AppendLine($"GET_VERSION: {cv}");
        if (advanced && im.Signature is { Length: > 0 } sig) sb.AppendLine($"READ_SIG: {Convert.ToHexString(sig)}");
        if (advanced && im.Counter is { } cnt) sb.AppendLine($"READ_CNT: {cnt} (0x{cnt:X6})");
        if (im.Uid.Length > 0) sb.AppendLine(Translator.T("insp_uid", im.UidHex));
        if (im.Atr.Length > 0) sb.AppendLine(Translator.T("insp_atr", Convert.ToHexString(im.Atr)));

        var user = im.UserData();
        var capacity = info?.CapacityBytes ?? user.Length;
        sb.AppendLine(Translator.T("insp_capacity", capacity, NdefTlv.StreamLength(user)));

        if (info is not null)
        {
            var protection = DescribeProtectionState(info);
            if (!info.IsNdefFormatted) protection += ", " + Translator.T("insp_unformatted");
            sb.AppendLine(Translator.T("insp_state", protection));
            sb.AppendLine(Translator.T("insp_features", Features(info.Chip?.Features ?? 0)));
        }

        // Stav podpisu zjištěný od čipu má přednost; jinak se ověří podpis z dumpu proti UID.
        var sigStatus = info?.Chip?.SignatureStatus is { } s && s != SignatureStatus.NotSupported ? s
                      : im.Signature is { Length: 32 } r ? NxpSignature.Verify(im.Uid, r) ? SignatureStatus.ValidNxp : SignatureStatus.Invalid
                      : SignatureStatus.NotSupported;
        var counterStatus = FormatCounterStatus(info?.Chip, im.Counter);
        if (!advanced)
        {
            if (sigStatus != SignatureStatus.NotSupported || counterStatus.Length > 0)
                sb.AppendLine(Translator.T("insp_adv_locked"));
        }
        else
        {
            if (sigStatus != SignatureStatus.NotSupported) sb.AppendLine(FormatSignatureStatus(sigStatus));
            if (counterStatus.Length > 0) sb.AppendLine(counterStatus);
        }
        sb.AppendLine(Translator.T("insp_units", im.UnitCount, im.UnitSize, im.Readable.Count(r => !r)));
        if (MifareKeysSummary(im) is { } mifareKeys) sb.AppendLine(mifareKeys);
        if (_imageSource is not null) sb.AppendLine(Translator.T("insp_source_file", _imageSource));

        sb.Append(Environment.NewLine).AppendLine(Translator.T("insp_ndef_title"));
        // Zaheslovanou a nepřečtenou paměť nemá smysl parsovat jako NDEF.
        string content;
        if (info is { IsReadProtected: true } && !im.UserDataComplete)
            content = Translator.T("rd_read_protected_content");
        else
        {
            try
            {
                content = Describe(NdefTlv.Unwrap(user));
            }
            catch (Exception ex) when (ex is NfcException or FormatException or ArgumentException)
            {
                content = ex.Message;
            }
        }
        sb.Append(content);
        return sb.ToString();
    }

    private static string Features(TagFeatures f)
    {
        var list = new List<string>();
        if (f.HasFlag(TagFeatures.Password)) list.Add(Translator.T("feat_password"));
        if (f.HasFlag(TagFeatures.SeparateReadPassword)) list.Add(Translator.T("feat_separate_read_pw"));
        if (f.HasFlag(TagFeatures.PermanentLock)) list.Add(Translator.T("feat_lock"));
        if (f.HasFlag(TagFeatures.Counter)) list.Add(Translator.T("feat_counter"));
        if (f.HasFlag(TagFeatures.OriginalitySignature)) list.Add(Translator.T("feat_signature"));
        if (f.HasFlag(TagFeatures.UidMirror)) list.Add(Translator.T("feat_mirror"));
        if (f.HasFlag(TagFeatures.AdvancedPassword)) list.Add(Translator.T("feat_adv_pw"));
        if (f.HasFlag(TagFeatures.ConfigLock)) list.Add(Translator.T("feat_cfglock"));
        return list.Count == 0 ? Translator.T("feat_none") : string.Join(", ", list);
    }

    private static string FormatSignatureStatus(SignatureStatus status) => status switch
    {
        SignatureStatus.ValidNxp => Translator.T("insp_sig_valid"),
        SignatureStatus.Invalid => Translator.T("insp_sig_invalid"),
        _ => ""
    };

    private static string FormatCounterStatus(ChipInfo? chip, int? imageCounter = null)
    {
        var value = chip?.Counter ?? imageCounter;
        if (value is { } c)
            return chip?.CounterPasswordProtected == true
                ? Translator.T("insp_cnt_value_pw", c, c.ToString("X6"))
                : Translator.T("insp_cnt_value", c, c.ToString("X6"));

        if (chip?.Supports(TagFeatures.Counter) != true) return "";
        if (!chip.CounterEnabled) return Translator.T("insp_cnt_disabled");
        return chip.CounterPasswordProtected ? Translator.T("insp_cnt_locked") : Translator.T("insp_cnt_enabled");
    }

    private void RefreshInspectorTexts()
    {
        UpdateKeyDictionaryInfo();
        if (_image is not { } im) return;
        // řádky se kreslí z modelu — tabulka by si nevšimla, že se metriky změnily
        for (var i = 0; i < MemoryRows.Count; i++) MemoryRows[i] = MemoryRow.From(im, i);
        InspectorInfo = BuildInspectorInfo();
        BuildMifareSectors();
    }

    // ── MIFARE: sektory, klíče, přístupové podmínky ───────────────────────

    private void BuildMifareSectors()
    {
        MifareSectors.Clear();
        if (_image is { UnitSize: 16 } im && MifareAccess.SectorCountFromBlocks(im.UnitCount) is { } sectors)
            for (var s = 0; s < sectors; s++) MifareSectors.Add(MifareSectorRow.From(im, s));
        HasMifareSectors = MifareSectors.Count > 0;
    }

    /// <summary>Nalezené klíče po sektorech jako jeden řádek prohlížeče; null mimo MIFARE.</summary>
    private static string? MifareKeysSummary(TagMemoryImage im) => im.SectorKeys is { Count: > 0 } keys
        ? Translator.T("insp_mfc_keys", string.Join("  ", keys.Select(k => $"S{k.Sector:D2}:{(k.KeyA is null ? "–" : "A")}{(k.KeyB is null ? "–" : "B")}")))
        : null;

    private static string Key(KeyAccess k) => Translator.T(k switch
    {
        KeyAccess.KeyA => "mfs_key_a",
        KeyAccess.KeyB => "mfs_key_b",
        KeyAccess.KeyAB => "mfs_key_ab",
        _ => "mfs_key_never",
    });

    public static string DescribeData(DataBlockAccess d) =>
        Translator.T("mfs_data_access", Key(d.Read), Key(d.Write), Key(d.Increment), Key(d.Decrement));

    public static string DescribeTrailer(TrailerAccess t) =>
        Translator.T("mfs_trailer_access", Key(t.WriteKeyA), Key(t.ReadAccess), Key(t.WriteAccess), Key(t.ReadKeyB), Key(t.WriteKeyB));

    /// <summary>Podmínky celého sektoru po skupinách bloků, s varováními trailera.</summary>
    public static string DescribeSector(SectorAccess a)
    {
        if (!a.Valid) return Translator.T("mfa_invalid");
        var lines = Enumerable.Range(0, 3).Select(g =>
        {
            var (first, last) = MifareAccess.GroupBlocks(a.Sector, g);
            return $"{(first == last ? Translator.T("mfs_block", first) : Translator.T("mfs_blocks", first, last))}: {DescribeData(a.Data(g))}";
        }).ToList();
        lines.Add($"{Translator.T("mfs_trailer", MifareAccess.GroupBlocks(a.Sector, 3).First)}: {DescribeTrailer(a.Trailer)}");
        if (a.Trailer.KeyBReadable) lines.Add("⚠ " + Translator.T("mfs_keyb_readable"));
        if (a.Trailer.Frozen) lines.Add("⚠ " + Translator.T("mfs_frozen"));
        return string.Join(Environment.NewLine, lines);
    }

    // ── slovník klíčů ─────────────────────────────────────────────────────

    /// <summary>Slovník pro čtení paměti: vestavěné klíče a načtený soubor; null, když je slovník vypnutý.</summary>
    private MifareKeyDictionary? ActiveKeyDictionary => UseKeyDictionary ? new MifareKeyDictionary(_customKeys) : null;

    private void InitKeyDictionary()
    {
        var settings = AppSettings.Load();
        _loadingKeySettings = true;
        UseKeyDictionary = settings.MifareKeyDictionaryEnabled;
        _loadingKeySettings = false;
        try
        {
            if (settings.MifareKeyFile is { } path && File.Exists(path) && MifareKeyDictionary.Parse(File.ReadAllText(path)) is { Count: > 0 } keys)
                (_customKeys, _customKeyFileName, HasCustomKeyFile) = (keys, Path.GetFileName(path), true);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        UpdateKeyDictionaryInfo();
    }

    /// <summary>Načte vlastní soubor klíčů (.dic/.keys/.txt) a zapamatuje si ho.</summary>
    public void LoadKeyDictionary(string? path, string name, string text)
    {
        var keys = MifareKeyDictionary.Parse(text);
        if (keys.Count == 0) { StateText = Translator.T("insp_dict_empty", name); return; }
        (_customKeys, _customKeyFileName, HasCustomKeyFile) = (keys, name, true);
        if (path is not null) AppSettings.Update(s => s.MifareKeyFile = path);
        UpdateKeyDictionaryInfo();
        StateText = Translator.T("insp_dict_loaded", keys.Count, name);
    }

    private void UpdateKeyDictionaryInfo() => KeyDictionaryInfo = _customKeyFileName is null
        ? Translator.T("insp_dict_builtin", MifareKeyDictionary.BuiltIn.Keys.Count)
        : Translator.T("insp_dict_custom", new MifareKeyDictionary(_customKeys).Keys.Count, _customKeyFileName);

    [RelayCommand]
    private void ClearHistory() => ReadHistory.Clear();

    public string HistoryCsv()
    {
        static string Csv(string s) => s.IndexOfAny([';', '"', '\n', '\r']) < 0 ? s : "\"" + s.Replace("\"", "\"\"") + "\"";
        var sb = new StringBuilder();
        sb.AppendLine("time;uid;type;result;content");
        foreach (var e in ReadHistory.Reverse())
            sb.AppendLine(string.Join(';', Csv(e.Time.ToString("yyyy-MM-dd HH:mm:ss")), Csv(e.Uid), Csv(e.Type),
                e.Ok ? "ok" : "error", Csv(e.Summary)));
        return sb.ToString();
    }

    private static string Summarize(NdefMessage? m)
    {
        if (m is null) return Translator.T("rd_empty");
        // Zalomení řádku by rozbilo řádek v seznamu — historie má jedno čtení na řádek.
        var s = string.Join(" | ", m.Records.Select(r =>
            r.TryGetText(out var t, out _) ? t :
            r.TryGetUri(out var u) ? u :
            r.TypeAsString)).ReplaceLineEndings(" ");
        return s.Length <= 200 ? s : s[..200] + "…";
    }

    /// <summary>Dodá okno: zobrazí „demo je omezené“ dialog.</summary>
    public Func<string, Task>? ShowDemoRestriction { get; set; }

    public bool IsDemo => AppLicense.Service.IsDemo;

    public bool IsFullVersion => !IsDemo;

    public string LicensedToText
    {
        get
        {
            var lic = AppLicense.Service.License;
            return lic is null ? "" : Translator.T("about_lic_for", lic.Name);
        }
    }

    public string DemoLimitText => Translator.T("demo_preview", 80);

    private void InitLicense()
    {
        AppLicense.Service.Changed += (_, _) => Dispatcher.UIThread.Post(OnLicenseChanged);
        OnLicenseChanged();
    }

    private void OnLicenseChanged()
    {
        if (IsDemo && SelectedProtectionKind != ProtectionKind.None)
            ClearProtectionSelection();
        OnPropertyChanged(nameof(IsDemo));
        OnPropertyChanged(nameof(IsFullVersion));
        OnPropertyChanged(nameof(LicensedToText));
        OnPropertyChanged(nameof(WindowTitle));
        ProtectTagsCommand.NotifyCanExecuteChanged();
        RefreshLicensedFeatures();
        Refresh();
    }

    public bool AdvancedFeaturesAvailable => AppLicense.Service.IsFeatureAvailable(LicenseFeature.AdvancedFeatures);

    private void RefreshLicensedFeatures()
    {
        OnPropertyChanged(nameof(AdvancedFeaturesAvailable));
        RefreshInspectorTexts();
    }

    private void RefreshDemoLimit(int size) => DemoTooBig = IsDemo && size > 80;

    private bool UsesAdvancedFeatures(bool includeMirror)
    {
        var writeProtection = ProtectWritePassword || ProtectReadPassword;
        var authRange = writeProtection && (AuthPage != 4 || AuthLimit > 0 || !string.IsNullOrEmpty(Pack));
        var advanced = ProtectReadPassword || EnableCounter || ProtectCounterWithPassword
                       || (LockConfiguration && !ProtectPermanentLock) || authRange;
        return advanced || (includeMirror && Workspace.Items.Any(i => i is IMirrorItem { Mirror: not MirrorMode.None }));
    }

    private async Task<bool> EnsureLicenseAllowsAsync(bool advanced)
    {
        if (!advanced || AdvancedFeaturesAvailable) return true;
        var msg = Translator.T("lic_upgrade_required_op");
        StateText = msg;
        if (ShowDemoRestriction is not null) await ShowDemoRestriction(msg);
        return false;
    }

    private async Task<bool> EnsureDemoAllowsAsync(int? dataBytes, bool protection)
    {
        if (!IsDemo) return true;
        string? msg = null;
        if (protection) msg = Translator.T("demo_protection");
        else if (dataBytes is { } data && data > 80)
            msg = Translator.T("demo_size", 80, data);
        if (msg is null) return true;

        StateText = msg;
        if (ShowDemoRestriction is not null) await ShowDemoRestriction(msg);
        return false;
    }
}
