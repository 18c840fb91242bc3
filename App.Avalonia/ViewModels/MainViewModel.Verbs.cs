/*
 * Connects the main window's verb commands (program, wipe, protect, remove password, disable
 * counter, stop and read) to the NFC domain layer, and round-trips the workspace plus its series
 * and protection settings through JSON. The protection checkboxes are the stored state.
 * SelectedProtectionKind, ProtectionInfo and the visibility flags are derived from them, and each
 * bulk change to the checkboxes runs inside the _updatingProtection flag and ends with
 * NotifyProtectionChanged. Each batch verb validates passwords, the pack, the demo and license
 * limits and asks for confirmation before RunBatchAsync builds BatchOptions and runs the
 * BatchRunner off the UI thread, posting each tag result and progress update back through the
 * dispatcher. Reads share _cts, IsBusy and _userStopped with batch runs, so Stop cancels whichever
 * one is active.
 */
using Avalonia.Threading;
using Nfc.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Nfc.Batch;
using Nfc.Core.Config;
using Nfc.Core.Tags;
using Nfc.Core.Records;
using static Nfc.Core.Localization.Translator;
using Nfc.Core.Reader;
using Nfc.Tags;
using Nfc.Core.Licensing;
using Nfc.Core.Signals;
using Nfc.Reader.Pcsc;

namespace App.Avalonia.ViewModels;

/// <summary>
/// Main window view model. Wires the verb buttons to the domain layer.
/// </summary>
public partial class MainViewModel : ObservableObject
{
    /// <summary>Settings JSON for the current workspace.</summary>
    public string ExportJson()
    {
        // Maps the derived kind to the config string that SetProtectionFromConfig switches on, so
        // the two sets of strings must match. None, and any kind not listed, exports as "none".
        var mode = SelectedProtectionKind switch
        {
            ProtectionKind.Password => "password",
            ProtectionKind.ReadWritePassword => "read-write-password",
            ProtectionKind.Permanent => "permanent",
            ProtectionKind.ReadPasswordAndPermanent => "read-password-permanent",
            _ => "none"
        };
        // Default values are written as null: an AuthPage of 4, an AuthLimit of 0 and an empty
        // Pack. ApplyConfig turns those nulls back into 4, 0 and "". The counter password is
        // stored only with the counter enabled, and the configuration lock is dropped under a
        // permanent lock. These are the same rules SetProtectionFromConfig applies on import.
        return WorkspaceConfigSerializer.Serialize(Workspace.ToConfig(series: new SeriesConfig(IsSeries, (int)Count, Unlimited, WipeBeforeWrite,
            Protection: mode, EnableCounter: EnableCounter, ProtectCounterWithPassword: EnableCounter && ProtectCounterWithPassword,
            FirstProtectedPage: AuthPage == 4 ? null : (int)AuthPage, AuthLimit: AuthLimit == 0 ? null : (int)AuthLimit,
            Pack: string.IsNullOrEmpty(Pack) ? null : Pack, LockConfiguration: LockConfiguration && !ProtectPermanentLock)));
    }

    /// <summary>Import workspace + settings from an exported JSON. Returns false (and fills the status line) on a malformed file.</summary>
    public bool ImportJson(string json)
    {
        // Only NfcException becomes a false return with a status message. Any other exception type
        // escapes to the caller.
        try
        {
            var added = ApplyConfig(WorkspaceConfigSerializer.Parse(json));
            // The status shows the item count after loading. When LoadConfig returned a non-empty
            // list, that list is appended space-separated through the warning text.
            StateText = T("vm_imported", Workspace.Items.Count) + (added.Count > 0 ? T("vm_import_warn", string.Join(" ", added)) : "");
            return true;
        }
        catch (NfcException ex) { StateText = T("vm_import_failed", ex.Message); return false; }
    }

    private IReadOnlyList<string> ApplyConfig(WorkspaceConfig cfg)
    {
        // Workspace items are loaded first. Series settings are applied only when the file has a
        // series section, so a file without one keeps the current values.
        var added = Workspace.LoadConfig(cfg);
        var s = cfg.Series;
        if (s is not null)
        {
            // Count is floored at 1, so a stored 0 or a negative count becomes 1.
            IsSeries = s.IsSeries; Count = Math.Max(1, s.Count); Unlimited = s.Unlimited; WipeBeforeWrite = s.WipeBeforeWrite;
            // Protection goes through SetProtectionFromConfig so that demo mode clears it and the
            // counter and lock dependencies are enforced.
            SetProtectionFromConfig(s.Protection, s.EnableCounter, s.ProtectCounterWithPassword, s.LockConfiguration);
            // Out-of-range values are clamped, not rejected. A first page of 2 becomes 4, 300
            // becomes 255, and a missing value becomes 4. AuthLimit is kept within 0..7, and a
            // missing one becomes 0.
            AuthPage = Math.Clamp(s.FirstProtectedPage ?? 4, 4, 255); AuthLimit = Math.Clamp(s.AuthLimit ?? 0, 0, 7); Pack = s.Pack ?? "";
        }
        return added;
    }

    /// <summary>External status — updates only the status line.</summary>
    public void ReportStatus(string text) { StateText = text; }

    /// <summary>Confirmation hook wired by the view to a modal that returns <c>true</c> for its affirmative default.
    /// null => no confirmation.</summary>
    public Func<string, string, Task<bool>>? Confirm { get; set; }

    /// <summary>
    /// Returns false and does nothing when advanced features are available. Otherwise it runs
    /// revert with _updatingProtection raised, clears the flag and re-announces the derived
    /// properties even if revert throws, and then shows the upgrade message.
    /// </summary>
    bool RejectAdvancedOption(Action revert)
    {
        if (AdvancedFeaturesAvailable) return false;
        _updatingProtection = true;
        try { revert(); }
        finally
        {
            _updatingProtection = false;
            NotifyProtectionChanged();
        }
        StateText = T("lic_upgrade_required");
        return true;
    }

    /// <summary>
    /// The configuration lock can't be combined with a permanent lock. Export, import,
    /// ProtectionInfo, ConfirmProtectionAsync and RunBatchAsync apply the same condition.
    /// </summary>
    public bool CanLockConfiguration => !ProtectPermanentLock;

    /// <summary>
    /// Turns off all six protection options as one batch: one flag window, then a single
    /// NotifyProtectionChanged.
    /// </summary>
    private void ClearProtectionSelection()
    {
        _updatingProtection = true;
        try
        {
            ProtectWritePassword = false;
            ProtectReadPassword = false;
            ProtectPermanentLock = false;
            EnableCounter = false;
            ProtectCounterWithPassword = false;
            LockConfiguration = false;
        }
        finally
        {
            _updatingProtection = false;
            NotifyProtectionChanged();
        }
    }

    /// <summary>
    /// Reads the strings written by ExportJson; an unrecognised string means no password and no
    /// permanent lock.
    /// </summary>
    void SetProtectionFromConfig(string value, bool enableCounter = false, bool protectCounter = false,
        bool lockConfiguration = false)
    {
        // In demo mode a config's protection, counter and lock settings are discarded entirely.
        if (IsDemo) { ClearProtectionSelection(); return; }
        _updatingProtection = true;
        try
        {
            (ProtectWritePassword, ProtectReadPassword, ProtectPermanentLock) = value switch
            {
                "password" => (true, false, false),
                "read-write-password" => (true, true, false),
                "permanent" => (false, false, true),
                "read-password-permanent" => (false, true, true),
                _ => (false, false, false)
            };
            // These lines depend on the tuple assignment above: the configuration lock checks
            // ProtectPermanentLock after it has been set. For example, "permanent" with
            // lockConfiguration true leaves LockConfiguration false, and the counter password is
            // kept only when the counter is enabled.
            EnableCounter = enableCounter;
            ProtectCounterWithPassword = enableCounter && protectCounter;
            LockConfiguration = lockConfiguration && !ProtectPermanentLock;
        }
        finally
        {
            _updatingProtection = false;
            NotifyProtectionChanged();
        }
    }

    /// <summary>
    /// The derived properties raise no notifications of their own. This is the single place that
    /// announces them after the checkboxes change, followed by UpdateDirty.
    /// </summary>
    void NotifyProtectionChanged()
    {
        OnPropertyChanged(nameof(SelectedProtectionKind));
        OnPropertyChanged(nameof(ProtectionInfo));
        OnPropertyChanged(nameof(ShowPassword));
        OnPropertyChanged(nameof(ShowSeparateReadPassword));
        OnPropertyChanged(nameof(CanLockConfiguration));
        UpdateDirty();
    }

    /// <summary>
    /// The checks run in priority order, and the read password decides first. Write+permanent (no
    /// read) yields Permanent, with the write box ignored. Read without permanent yields
    /// ReadWritePassword even when the write box is off.
    /// </summary>
    public ProtectionKind SelectedProtectionKind =>
        ProtectReadPassword && ProtectPermanentLock ? ProtectionKind.ReadPasswordAndPermanent
        : ProtectReadPassword ? ProtectionKind.ReadWritePassword
        : ProtectPermanentLock ? ProtectionKind.Permanent
        : ProtectWritePassword ? ProtectionKind.Password
        : ProtectionKind.None;
    /// <summary>
    /// Hidden only when a permanent lock is chosen with neither a read password nor a counter
    /// password. Permanent alone hides it, and Permanent with a protected counter shows it.
    /// </summary>
    public bool ShowPassword => !ProtectPermanentLock || ProtectReadPassword || ProtectCounterWithPassword;
    /// <summary>
    /// The separate read password field appears only when both the write and read password boxes
    /// are ticked.
    /// </summary>
    public bool ShowSeparateReadPassword => ProtectWritePassword && ProtectReadPassword;
    public bool ShowAuthLimitWarning => AuthLimit > 0;

    /// <summary>
    /// Only checks that Pack parses and discards the parsed value. On failure the parser's reason
    /// goes to the status line.
    /// </summary>
    bool TryValidatePack()
    {
        if (TagPack.TryParse(Pack, out _, out var reason)) return true;
        StateText = reason;
        return false;
    }

    public string ProtectionInfo
    {
        get
        {
            // Starts from the text for the kind, then appends one suffix for the counter and one
            // for the configuration lock.
            var info = SelectedProtectionKind switch
            {
                ProtectionKind.Password => T("prot_info_pw"),
                ProtectionKind.ReadWritePassword => T("prot_info_rwpw"),
                ProtectionKind.Permanent => T("prot_info_perm"),
                ProtectionKind.ReadPasswordAndPermanent => T("prot_info_rwperm"),
                _ => T("prot_info_none"),
            };
            if (EnableCounter)
                info += " " + T(ProtectCounterWithPassword ? "prot_info_cnt_pw" : "prot_info_cnt");
            // The configuration-lock suffix is left out under a permanent lock, matching
            // CanLockConfiguration.
            if (LockConfiguration && !ProtectPermanentLock) info += " " + T("prot_info_cfglock");
            return info;
        }
    }

    [RelayCommand]
    void GeneratePassword()
    {
        // The field is revealed immediately so the generated value is visible;
        // GenerateReadPassword does the same for the read password.
        Password = TagPassword.Generate();
        RevealPassword = true;
    }

    [RelayCommand]
    void GenerateReadPassword()
    {
        ReadPassword = TagPassword.Generate();
        RevealReadPassword = true;
    }

    /// <summary>Parses <c>Password</c> for batch/auth use. When <paramref name="required"/> is false an
    /// empty field means "no password" and is valid; a non-empty field must parse.</summary>
    bool TryGetBatchPassword(bool required, out byte[]? password, out byte[]? readPassword)
    {
        // Both outputs stay null unless a field is actually parsed, so an empty optional field
        // yields no password.
        password = null;
        readPassword = null;
        // An empty Password is parsed only when required, which turns an empty required field into
        // the parser's failure reason on the status line.
        if (!string.IsNullOrEmpty(Password) || required)
        {
            if (!TagPassword.TryParse(Password, out var bytes, out var reason))
            {
                StateText = reason;
                return false;
            }
            password = bytes;
        }
        // The read password is considered only while its separate field is shown. An empty read
        // password gives null, not an error.
        if (ShowSeparateReadPassword && !string.IsNullOrEmpty(ReadPassword))
        {
            if (!TagPassword.TryParse(ReadPassword, out var bytes, out var reason))
            {
                StateText = reason;
                return false;
            }
            readPassword = bytes;
        }
        return true;
    }

    public string SucceededText => T("ui_succeeded", Succeeded);
    public string FailedText => T("ui_failed", Failed);
    public string SkippedText => T("ui_skipped", Skipped);

    /// <summary>
    /// Programming needs an idle view model, a valid state, content that fits and at least one
    /// workspace item.
    /// </summary>
    bool CanStart() => !IsBusy && _isValid && Fits && Workspace.Items.Count > 0;

    [RelayCommand(CanExecute = nameof(CanStart))]
    async Task StartAsync()
    {
        // ProtectionKind.None is not rejected: a series can be programmed without any
        // password or lock (or with just an access counter). The password-required branch
        // still applies whenever a password-bearing protection mode is selected.
        var selected = SelectedProtectionKind;
        // A permanent lock alone needs no password, but a password-protected counter adds the
        // requirement even with kind None.
        bool protectionNeedsPassword = selected == ProtectionKind.Password
            || selected == ProtectionKind.ReadWritePassword
            || selected == ProtectionKind.ReadPasswordAndPermanent;
        bool counterNeedsPassword = EnableCounter && ProtectCounterWithPassword;
        bool requireBatchPassword = protectionNeedsPassword || counterNeedsPassword;

        // Checks run from cheap to interactive: parse the passwords, validate the pack when a
        // password is needed, then the demo limits (data size and whether anything is protected),
        // the license, and finally the dialogs. The first check that fails ends the command.
        if (!TryGetBatchPassword(requireBatchPassword, out var pw, out var readPw)) return;
        if (requireBatchPassword && !TryValidatePack()) return;
        if (!await EnsureDemoAllowsAsync(Workspace.SizeBytes(), selected is not ProtectionKind.None || EnableCounter || LockConfiguration)) return;
        if (!await EnsureLicenseAllowsAsync(UsesAdvancedFeatures(true))) return;
        if (!await ConfirmProtectionAsync()) return;
        await RunBatchAsync(BatchOperation.Program, pw, readPw);
    }

    /// <summary>Asks the password-confirmation dialog before an irreversible password/lock run, naming
    /// the tag (or how many). Same flow for the Program and Protect verbs; returns
    /// false when the user cancels. No-op when no hook is wired or nothing would be protected.</summary>
    async Task<bool> ConfirmProtectionAsync()
    {
        // Same configuration-lock rule as CanLockConfiguration.
        bool lockConfig = LockConfiguration && !ProtectPermanentLock;
        // Returns true (proceed) without asking when no hook is wired or nothing would be
        // protected. A counter without a counter password counts as nothing protected.
        if (Confirm is null || (SelectedProtectionKind == ProtectionKind.None && !(EnableCounter && ProtectCounterWithPassword) && !lockConfig)) return true;
        string what = IsSeries
            ? (Unlimited ? T("what_every_tag") : T("what_n_tags", (int)Count))
            : T("what_this_tag");
        // Picks the prompt text by kind. The counter-password prompt is reached only when the kind
        // matches none of the four arms above it, because those arms are tried first.
        bool go = SelectedProtectionKind switch
        {
            ProtectionKind.Password => await Confirm(T("confirm_password", what), T("confirm_password_yes")),
            ProtectionKind.ReadWritePassword => await Confirm(T("confirm_rw_password", what), T("confirm_password_yes")),
            ProtectionKind.Permanent => await Confirm(T("confirm_lock", what), T("confirm_lock_yes")),
            ProtectionKind.ReadPasswordAndPermanent => await Confirm(T("confirm_rw_lock", what), T("confirm_lock_yes")),
            _ when EnableCounter && ProtectCounterWithPassword => await Confirm(T("confirm_cnt_password", what), T("confirm_password_yes")),
            _ => true,
        };
        // Second, separate confirmation: only surfaced when an auth limit will actually apply.
        if (go && AuthLimit > 0 && SelectedProtectionKind is ProtectionKind.Password or ProtectionKind.ReadWritePassword or ProtectionKind.ReadPasswordAndPermanent)
            go = await Confirm(T("confirm_authlim", (int)AuthLimit), T("confirm_authlim_yes"));
        // The configuration-lock prompt comes last. Each later prompt is guarded by go, so one
        // cancel suppresses the rest and returns false.
        if (go && lockConfig)
            go = await Confirm(T("confirm_cfglock", what), T("confirm_lock_yes"));
        return go;
    }

    bool CanRunOnTags() => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanRunOnTags))]
    async Task ClearTagsAsync()
    {
        // A password is optional for wiping, but a non-empty one must parse or the wipe is not
        // started.
        if (!TryGetBatchPassword(false, out var pw, out _)) return;

        // Ask before an irreversible, unforgiving wipe.
        string what = IsSeries ? (Unlimited ? T("what_all_tags") : T("what_n_tags", (int)Count)) : T("what_one_tag");
        // With no Confirm hook wired, the wipe proceeds without asking.
        if (Confirm != null && !await Confirm(T("confirm_wipe", what), T("confirm_wipe_yes"))) return;

        await RunBatchAsync(BatchOperation.Wipe, pw);
    }

    [RelayCommand(CanExecute = nameof(CanRunOnTags))]
    async Task ProtectTagsAsync()
    {
        // The demo check comes first, before any validation, with no data size and the protection
        // flag set to true.
        if (!await EnsureDemoAllowsAsync(null, true)) return;
        var mode = SelectedProtectionKind;
        // Needs at least one thing to apply. A permanent lock already makes the mode non-None, so
        // the configuration lock alone matters only without it.
        if (mode == ProtectionKind.None && !EnableCounter && !LockConfiguration)
        {
            StateText = T("vm_choose_protection");
            return;
        }
        // Same password rule as StartAsync, but && binds tighter than ||, so the counter pair
        // forms one alternative.
        bool requirePassword = mode is ProtectionKind.Password or ProtectionKind.ReadWritePassword or ProtectionKind.ReadPasswordAndPermanent
            || EnableCounter && ProtectCounterWithPassword;
        if (!TryGetBatchPassword(requirePassword, out var pw, out var readPw)) return;
        if (requirePassword && !TryValidatePack()) return;
        if (!await EnsureLicenseAllowsAsync(UsesAdvancedFeatures(false))) return;
        if (!await ConfirmProtectionAsync()) return;
        await RunBatchAsync(BatchOperation.Protect, pw, readPw);
    }

    [RelayCommand(CanExecute = nameof(CanRunOnTags))]
    async Task RemovePasswordAsync()
    {
        // Removing protection always needs a parsable Password. The read password is ignored here.
        if (!TryGetBatchPassword(true, out var pw, out _)) return;
        await RunBatchAsync(BatchOperation.RemovePassword, pw);
    }

    [RelayCommand(CanExecute = nameof(CanRunOnTags))]
    async Task DisableCounterAsync()
    {
        // The license check runs before the password is parsed, and the password itself is
        // optional.
        if (!await EnsureLicenseAllowsAsync(true)) return;
        if (!TryGetBatchPassword(false, out var pw, out _)) return;
        await RunBatchAsync(BatchOperation.DisableCounter, pw);
    }

    [RelayCommand(CanExecute = nameof(IsBusy))]
    void Stop()
    {
        // Enabled only while IsBusy is true, through the command's CanExecute.
        CancelRunning();
    }

    void CancelRunning()
    {
        // _userStopped lets ReadTagAsync tell a user stop from its 30-second timeout. A call with
        // nothing running is ignored.
        if (_cts is null) return;
        _userStopped = true;
        _cts.Cancel();
    }

    /// <summary>Runs one verb on the tags through the batch runner, reporting each tag and the progress.</summary>
    async Task RunBatchAsync(BatchOperation op, byte[]? password, byte[]? readPassword = null)
    {
        // ShowProgress reads _verbKey for the counter text, so it has to be set before the runner
        // starts reporting.
        _verbKey = op switch
        {
            BatchOperation.Wipe => "verb_erased",
            BatchOperation.RemovePassword => "verb_unlocked",
            BatchOperation.Protect => "verb_protected",
            BatchOperation.Clone => "verb_cloned",
            BatchOperation.DisableCounter => "verb_counter_off",
            _ => "verb_programmed",
        };
        // The parse result is not checked here. Start and Protect validated Pack beforehand
        // whenever a password is required.
        TagPack.TryParse(Pack, out var pack, out _);
        // Only Program and Protect carry protection settings. AuthPage 4 becomes null, as in
        // ExportJson.
        var protection = op is BatchOperation.Program or BatchOperation.Protect
            ? new TagProtection(SelectedProtectionKind, password, readPassword, EnableCounter, EnableCounter && ProtectCounterWithPassword,
                AuthPage == 4 ? null : (int)AuthPage, (int)AuthLimit, pack, LockConfiguration && !ProtectPermanentLock)
            : TagProtection.None;
        // Target is 1 for a single tag, null for unlimited, otherwise Count (a series of 10 gives
        // 10). In demo mode the data size is capped by DemoLimits and protection is disallowed.
        var options = new BatchOptions
        {
            Target = !IsSeries ? 1 : Unlimited ? null : (int)Count,
            WipeBeforeWrite = WipeBeforeWrite,
            Mirror = Workspace.BuildMirror(),
            Protection = protection,
            Password = password,
            Retries = _retries,
            MaxDataBytes = IsDemo ? DemoLimits.MaxDataBytes : null,
            AllowProtection = !IsDemo,
        };
        // The per-tag delegate is used only by RunAsync, for Wipe, RemovePassword, DisableCounter
        // and Protect. A tag without ICounterTag throws TagFormatException with a localized
        // message, and every other op applies the protection built above.
        Action<INfcTag> operation = op switch
        {
            BatchOperation.Wipe => tag => tag.Wipe(),
            BatchOperation.RemovePassword => tag => tag.RemovePasswordProtection(),
            BatchOperation.DisableCounter => tag => (tag as ICounterTag ?? throw new TagFormatException(T("err_cnt_unsupported"))).DisableCounter(),
            _ => tag => tag.Protect(protection),
        };
        // A message is built only for Program, which is why the Program branch below dereferences
        // it with !.
        var message = op == BatchOperation.Program ? Workspace.BuildMessage() : null;
        // _cts exists before IsBusy turns on, so Stop, once enabled, always finds a token to
        // cancel.
        _cts = new CancellationTokenSource();
        IsBusy = true;
        try
        {
            // One reader is opened per run and disposed when the try block ends.
            using var reader = new PcscReader(SelectedReader);
            var runner = new BatchRunner(reader, options);
            var ct = _cts.Token;
            // The runner reports from a background thread, so progress and results are posted to
            // the UI thread before they touch bound properties and the log.
            void Progress(BatchProgress p) => Dispatcher.UIThread.Post(() => ShowProgress(p));
            void Done(TagResult r) => Dispatcher.UIThread.Post(() =>
            {
                // New entries go to index 0, so the newest is on top. Each line is time, tag
                // index, UID, localized label and an optional message after a dash.
                Log.Insert(0, $"{r.Time:HH:mm:ss}  #{r.Index}  {r.Uid}  {Label(r.Kind)}{(r.Message is null ? "" : " – " + r.Message)}");
                FlashResult(r.Kind);
                // Any result kind other than success or failure signals a warning.
                _signals.Notify(r.Kind switch { TagResultKind.Succeeded => SignalKind.Success, TagResultKind.Failed => SignalKind.Error, _ => SignalKind.Warning });
            });
            // Task.Run keeps the runner's synchronous startup off the UI thread. The token is
            // passed to the runner, and Clone reads _cloneData, which this method does not set.
            await Task.Run(() => op switch
            {
                BatchOperation.Program => runner.ProgramAsync(message!, Done, Progress, ct),
                BatchOperation.Clone => runner.CloneAsync(_cloneData!, Done, Progress, ct),
                _ => runner.RunAsync(operation, Done, Progress, ct),
            });
        }
        catch (NfcException ex)
        {
            StateText = T("vm_error", ex.Message);
            _signals.Notify(SignalKind.Error);
        }
        catch (Exception ex) { StateText = T("vm_reader_error", ex.Message); }
        finally
        {
            // Always clears the busy state and disposes and nulls _cts, so a later Stop does
            // nothing.
            IsBusy = false;
            _cts?.Dispose();
            _cts = null;
        }
    }

    void ShowProgress(BatchProgress p)
    {
        // Counts and text are replaced from each snapshot and not accumulated.
        _lastProgress = p;
        Succeeded = p.Succeeded; Failed = p.Failed; Skipped = p.Skipped;
        // With no target the percentage stays 0. Three successes out of a target of 12 give 25.
        int target = p.Target ?? 0;
        CounterText = p.Target is null
            ? T("counter_unlimited", T(_verbKey), p.Succeeded)
            : T("counter", T(_verbKey), p.Succeeded, target);
        TargetPercent = target > 0 ? p.Succeeded * 100.0 / target : 0;
        StateText = p.State switch
        {
            BatchState.WaitingForTag => T("st_place"),
            BatchState.Writing => T("st_writing"),
            BatchState.WaitingForRemoval => T("st_remove"),
            BatchState.Done => T("st_done"),
            BatchState.Stopped => T("st_stopped"),
            _ => T("st_ready"),
        };
    }

    /// <summary>
    /// Every kind other than Succeeded and Failed is labelled as skipped.
    /// </summary>
    static string Label(TagResultKind k) => k switch { TagResultKind.Succeeded => T("log_ok"), TagResultKind.Failed => T("log_error"), _ => T("log_skipped") };

    /// <summary>
    /// Sets exactly one of the three flash flags. The timer is created once on first use, and Stop
    /// then Start restarts its interval, so a quick new result extends the flash.
    /// </summary>
    void FlashResult(TagResultKind kind)
    {
        FlashSucceeded = kind == TagResultKind.Succeeded;
        FlashSkipped = kind == TagResultKind.Skipped;
        FlashFailed = kind == TagResultKind.Failed;
        if (_flashTimer is null)
        {
            _flashTimer = new DispatcherTimer { Interval = FlashDuration };
            _flashTimer.Tick += (_, _) => ClearFlash();
        }
        _flashTimer.Stop();
        _flashTimer.Start();
    }

    /// <summary>
    /// Stopping the timer makes each flash fire ClearFlash once instead of repeating.
    /// </summary>
    void ClearFlash()
    {
        _flashTimer?.Stop();
        FlashSucceeded = FlashSkipped = FlashFailed = false;
    }

    bool CanRead() => !IsBusy;

    /// <summary>Reads the tag on the reader into the Read tab and the history; with ContinuousRead, tag after tag until stopped.</summary>
    [RelayCommand(CanExecute = nameof(CanRead))]
    async Task ReadTagAsync()
    {
        // A continuous read has no timeout, while a single read cancels itself after 30 seconds.
        // _userStopped is reset here so the cancel handler can tell the two apart.
        _cts = ContinuousRead ? new CancellationTokenSource() : new CancellationTokenSource(TimeSpan.FromSeconds(30));
        _userStopped = false;
        IsBusy = true;
        var ct = _cts.Token;
        try
        {
            using var reader = new PcscReader(SelectedReader);
            // ContinuousRead is checked after each tag, so turning it off ends the loop once the
            // current tag is done.
            do
            {
                StateText = T("st_place");
                // Each tag's channel is disposed before the wait for removal.
                using (var channel = await reader.WaitForTagAsync(ct))
                {
                    try
                    {
                        // ReadOnce does blocking tag I/O, so it runs on a worker thread. Its
                        // result then replaces the Read tab's fields in one tuple assignment.
                        var r = await Task.Run(() => ReadOnce(channel), ct);
                        (ReadInfo, ReadContent, _readItems, _readRecords, HasReadItems) = (r.Info, r.Content, r.Items, r.Records, r.Records.Count > 0);
                        // History is newest first, and an entry counts as successful only when the
                        // read signalled Success.
                        ReadHistory.Insert(0, new ReadHistoryEntry(DateTime.Now, r.Uid, r.Type, r.Signal == SignalKind.Success, r.Summary));
                        StateText = r.StatusText;
                        _signals.Notify(r.Signal);
                    }
                    catch (NfcException ex)
                    {
                        // An error on one tag is logged with an empty UID and type, and in
                        // continuous mode the loop goes on to the next tag. Errors while waiting
                        // end the loop through the outer handlers.
                        ReadHistory.Insert(0, new ReadHistoryEntry(DateTime.Now, "", "", false, ex.Message));
                        StateText = T("vm_error", ex.Message);
                        _signals.Notify(SignalKind.Error);
                    }
                }
                // Waiting for removal stops the same tag from being read again on the next pass.
                if (ContinuousRead) await reader.WaitForRemovalAsync(ct);
            } while (ContinuousRead);
        }
        catch (OperationCanceledException) { StateText = _userStopped ? T("st_stopped") : T("rd_timeout"); }
        catch (NfcException ex) { StateText = T("vm_error", ex.Message); }
        catch (Exception ex) { StateText = T("vm_reader_error", ex.Message); }
        finally
        {
            IsBusy = false;
            _cts?.Dispose();
            _cts = null;
        }
    }

    /// <summary>
    /// Opens the tag and, if it is read protected, needs a parsable Read-tab password that
    /// authenticates. Otherwise it returns early with a warning (no password) or an error (bad
    /// format or wrong password). A successful read yields the header, summary, parsed items and
    /// raw records.
    /// </summary>
    ReadResult ReadOnce(ITagChannel channel)
    {
        var tag = TagFactory.Open(channel);
        bool authenticated = false;
        if (tag.Info.IsReadProtected)
        {
            if (string.IsNullOrEmpty(ReadTabPassword))
            {
                // The quiet identify runs before Info is captured for the header.
                IdentifyQuietly(tag);
                var info = tag.Info;
                return new ReadResult(BuildReadInfoHeader(info), T("rd_read_protected_content"), new List<RecordItem>(), new(), info.UidHex, info.Type,
                    DescribeProtectionState(info), T("rd_read_protected_status"), SignalKind.Warning);
            }
            if (!TagPassword.TryParse(ReadTabPassword, out var authPw, out var reason))
            {
                IdentifyQuietly(tag);
                var info = tag.Info;
                return new ReadResult(BuildReadInfoHeader(info), reason, new List<RecordItem>(), new(), info.UidHex, info.Type,
                    DescribeProtectionState(info), reason, SignalKind.Error);
            }
            try { tag.Authenticate(authPw); authenticated = true; }
            catch (TagAuthenticationException)
            {
                // The wrong-password result skips identification, and both its summary and status
                // use the wrong-password text.
                var info = tag.Info;
                return new ReadResult(BuildReadInfoHeader(info), T("rd_read_wrong_pw_content"), new List<RecordItem>(), new(), info.UidHex, info.Type,
                    T("err_pw_wrong"), T("vm_error", T("err_pw_wrong")), SignalKind.Error);
            }
        }
        // NDEF is read first, and identification runs afterwards.
        var ndef = tag.ReadNdef();
        IdentifyQuietly(tag);
        // A second authentication is tried only when no read password was used and the chip
        // reports an enabled, password-protected counter whose value is missing. The Read-tab
        // password also has to parse. Failure is swallowed, and success re-identifies the tag.
        if (!authenticated && tag.Info.Chip is { CounterEnabled: true, CounterPasswordProtected: true } chip
            && chip.Counter is null && !string.IsNullOrEmpty(ReadTabPassword)
            && TagPassword.TryParse(ReadTabPassword, out var counterPw, out _))
        {
            try { tag.Authenticate(counterPw); IdentifyQuietly(tag); } catch (NfcException) { }
        }
        var tagInfo = tag.Info;
        var items = new List<RecordItem>();
        // Records the workspace registry can't parse are counted, not dropped silently. The
        // summary adds a line after a blank line saying how many.
        int unknown = 0;
        if (ndef is not null)
            foreach (var rc in ndef.Records)
            {
                var item = Workspace.Registry.TryParse(rc);
                if (item is not null) items.Add(item); else unknown++;
            }
        var summary = Describe(ndef) + (unknown > 0 ? Environment.NewLine + Environment.NewLine + T("rd_unknown", unknown) : "");
        var statusVm = authenticated ? T("rd_done_with_pw") : T("rd_done");
        // The raw record list is copied, and a tag with no NDEF yields empty item and record
        // lists.
        return new ReadResult(BuildReadInfoHeader(tagInfo), summary, items, ndef?.Records.ToList() ?? new(), tagInfo.UidHex, tagInfo.Type,
            Summarize(ndef), statusVm, SignalKind.Success);
    }

    /// <summary>
    /// Only tags implementing IIdentifiableTag are identified. NfcException is ignored so the read
    /// can still finish.
    /// </summary>
    static void IdentifyQuietly(INfcTag tag)
    {
        if (tag is IIdentifiableTag identifiable)
            try { identifiable.Identify(); } catch (NfcException) { }
    }

    /// <summary>First block of the Read-tab notes: type + UID + capacity, required-password
    /// protection state, and the detected feature set. The advanced rows (verified signature
    /// status and support·enabled·count·password for the access counter) only exist when
    /// the user has unlocked advanced-protections functionality — basic free-tier users
    /// see the base info plus a hint that the unlocks exist.</summary>
    string BuildReadInfoHeader(TagInfo i)
    {
        // The base block is always present. The advanced rows below are added only when there is
        // something to show.
        var info = T("rd_info", i.Type, i.UidHex, i.CapacityBytes, DescribeProtectionState(i))
            + Environment.NewLine + T("insp_features", Features(i.Chip?.Features ?? TagFeatures.None));
        // Advanced locked path = a detected, non-NotSupported signature status (anything but
        // the opt-out default), or an access-counter with any counter info at all. Either
        // trigger appends a single hint line; an all-default tag gets no hint, just the base
        // info block.
        bool hasSig = i.Chip is not null && i.Chip.SignatureStatus != SignatureStatus.NotSupported;
        // An empty string means the chip reports no counter information.
        string cntStatus = FormatCounterStatus(i.Chip);
        // Without advanced features, one hint line stands in for both the signature row and the
        // counter row.
        if (!AdvancedFeaturesAvailable)
        {
            if (hasSig || cntStatus.Length > 0) info += Environment.NewLine + T("insp_adv_locked");
            return info;
        }
        if (hasSig) info += Environment.NewLine + FormatSignatureStatus(i.Chip!.SignatureStatus);
        if (cntStatus.Length > 0) info += Environment.NewLine + cntStatus;
        return info;
    }

    /// <summary>
    /// Tries the Read-tab, read and write passwords in that order. The first one that parses and
    /// authenticates ends the search. Unparsable or rejected candidates are skipped, and if none
    /// works TagPasswordRequiredException is thrown.
    /// </summary>
    void AuthenticateForRead(INfcTag tag)
    {
        foreach (var candidate in new[] { ReadTabPassword, ReadPassword, Password })
        {
            if (TagPassword.TryParse(candidate, out var pw, out _))
            {
                try { tag.Authenticate(pw); return; }
                catch (TagAuthenticationException) { }
            }
        }
        throw new TagPasswordRequiredException();
    }

    /// <summary>
    /// The first matching state wins. A tag that is both write protected and password protected
    /// reads as locked, not password protected. The configuration-lock suffix is added only when
    /// the tag is not write protected.
    /// </summary>
    internal static string DescribeProtectionState(TagInfo i)
        => (i is { IsWriteProtected: true, IsReadProtected: true } ? T("rd_rw_locked")
           : i.IsWriteProtected ? T("rd_locked")
           : i.IsReadProtected ? T("rd_rwpw")
           : i.IsPasswordProtected ? T("rd_pw")
           : T("rd_writable")) + (i is { IsConfigLocked: true, IsWriteProtected: false } ? ", " + T("rd_cfg_locked") : "");
}
