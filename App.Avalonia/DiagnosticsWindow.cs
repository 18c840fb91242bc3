/*
 * Builds a two-tab diagnostics window: a live list mirroring the shared ApduLog, and a support
 * report built off the UI thread and shown in a read-only text box. The constructor builds every
 * control in code, wires the buttons, loads the log's current snapshot, subscribes to the log's
 * EntryAdded and Cleared events (unsubscribing on Closed), and starts a first report run without
 * awaiting it. Log events are posted to the UI thread before they touch the row collection the
 * list box is bound to. Copy and save actions take either the formatted log or the report text and
 * show their outcome in the status line of their own tab.
 */
using System.Collections.ObjectModel;

using App.Avalonia.Themes;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

using Nfc.Core.Diagnostics;
using Nfc.Core.Help;
using Nfc.Core.Localization;
using Nfc.Core.Theming;

using Nfc.Reader.Pcsc;

namespace App.Avalonia;

/// <summary>
/// The support &amp; diagnostics window: session debugging + a support
/// report. Two tabs; the first one is live.
///
/// 1. <b>APDU monitor</b> — every command exchanged with the reader, with
///    status words and durations, updated as entries are added to
///    <see cref="ApduLog"/>.
/// 2. <b>Support info</b> — a one-click report (version, licence, selected
///    reader) that the user pastes to support instead of answering twenty
///    questions.
/// </summary>
public sealed class DiagnosticsWindow : Window
{
    /// <summary>
    /// Called at the start of each probe, so a report names whatever reader is selected at that
    /// moment; the parameterless constructor supplies a delegate that always returns null.
    /// </summary>
    private readonly Func<string?> _getSelectedReader;

    /// <summary>
    /// Newest entry at index 0, which is the order both ReloadApduSnapshot and OnApduEntryAdded
    /// keep; changed only on the UI thread.
    /// </summary>
    private readonly ObservableCollection<ApduRow> _apduRows = new();

    /// <summary>
    /// While checked, live entries are dropped rather than queued, so they never reach the list;
    /// copy and save still read the full log.
    /// </summary>
    private readonly CheckBox _pauseCheck;
    /// <summary>
    /// Shows the row count, but copy and save results overwrite it until the next UpdateApduStatus
    /// call.
    /// </summary>
    private readonly TextBlock _apduStatus;
    /// <summary>
    /// Shown only while there are no rows; it sits in the same grid cell as the list.
    /// </summary>
    private readonly TextBlock _emptyApduHint;
    private readonly TextBox _reportBox;
    private readonly TextBlock _supportStatus;
    /// <summary>
    /// Disabled for the whole of a probe, including the one started by the constructor, so clicks
    /// cannot start overlapping runs.
    /// </summary>
    private readonly Button _probeButton;

    public DiagnosticsWindow() : this(() => null) { }

    public DiagnosticsWindow(Func<string?> getSelectedReader)
    {
        _getSelectedReader = getSelectedReader;

        Title = Translator.T("diag_title");
        Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://NfcTagCreatorStudio/Assets/app.ico")));
        Width = 1040;
        Height = 680;
        MinWidth = 760;
        MinHeight = 460;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // ---------------- Monitor d'APDU ----------------

        var copyApdu = new Button { Content = Translator.T("diag_apdu_copy"), Padding = new Thickness(14, 6) };
        var saveApdu = new Button { Content = Translator.T("diag_apdu_save"), Padding = new Thickness(14, 6) };
        var clearApdu = new Button { Content = Translator.T("diag_apdu_clear"), Padding = new Thickness(14, 6) };
        _pauseCheck = new CheckBox
        {
            Content = Translator.T("diag_apdu_pause"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0)
        };
        _apduStatus = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Opacity = 0.8, Margin = new Thickness(12, 0, 0, 0) };

        copyApdu.Click += async (_, _) => await CopyApduAsync();
        saveApdu.Click += async (_, _) => await SaveApduAsync();
        // Clears only the shared log; the rows empty through the Cleared event, so every
        // subscribed window follows the same path.
        clearApdu.Click += (_, _) => ApduLog.Shared.Clear();

        var apduButtons = new WrapPanel
        {
            Margin = new Thickness(0, 0, 0, 8),
            Children = { copyApdu, new Border { Width = 8 }, saveApdu, new Border { Width = 8 }, clearApdu, _pauseCheck, _apduStatus }
        };

        // These column widths must stay identical to the row template's grid so the headers line
        // up with the cells.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("95,90,65,75,*"),
            Margin = new Thickness(12, 0, 12, 4),
            Opacity = 0.7,
            Children =
            {
                Cell(0, Translator.T("diag_col_time")), Cell(1, Translator.T("diag_col_kind")), Cell(2, "SW"),
                Cell(3, Translator.T("diag_col_duration")), Cell(4, Translator.T("diag_col_exchange"))
            }
        };

        _emptyApduHint = new TextBlock
        {
            Text = Translator.T("diag_apdu_empty"),
            Opacity = 0.7,
            Margin = new Thickness(12),
            TextWrapping = TextWrapping.Wrap
        };

        // A comma-separated fallback list: the first installed family is used.
        var mono = new FontFamily("Consolas,Menlo,monospace");
        var apduList = new ListBox
        {
            ItemsSource = _apduRows,
            FontFamily = mono,
            FontSize = 12,
            ItemTemplate = new FuncDataTemplate<ApduRow>((row, _) =>
            {
                // Returns no control for a null item.
                if (row is null) return null;
                var line = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("95,90,65,75,*"),
                    Children =
                    {
                        Cell(0, row.TimeText),
                        new TextBlock { Text = row.KindText, FontWeight = FontWeight.SemiBold, Foreground = row.KindBrush, [Grid.ColumnProperty] = 1 },
                        new TextBlock { Text = row.StatusWord, Foreground = row.SwBrush, FontWeight = FontWeight.SemiBold, [Grid.ColumnProperty] = 2 },
                        Cell(3, row.DurationText),
                        new TextBlock { Text = row.DetailsText, TextWrapping = TextWrapping.Wrap, [Grid.ColumnProperty] = 4 }
                    }
                };
                // The Border carries the row tint across every column (error or connect
                // background, otherwise transparent).
                return new Border { Background = row.RowBackground, Padding = new Thickness(12, 3), Child = line };
            }, false)
        };

        // Hint and list overlap in one cell; UpdateApduStatus toggles the hint's visibility.
        var apduListHost = new Grid { Children = { _emptyApduHint, apduList } };

        var monitorTab = new DockPanel { Margin = new Thickness(12) };
        // Buttons and header dock at the top, and the last child added, the list host, fills the
        // remaining space.
        DockPanel.SetDock(apduButtons, Dock.Top);
        DockPanel.SetDock(header, Dock.Top);
        monitorTab.Children.Add(apduButtons);
        monitorTab.Children.Add(header);
        monitorTab.Children.Add(apduListHost);

        // ---------------- Rapport de support ----------------

        var supportIntro = new TextBlock
        {
            Text = Translator.T("diag_support_intro"),
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.85,
            Margin = new Thickness(0, 0, 0, 8)
        };

        _probeButton = new Button { Content = Translator.T("diag_probe_btn"), Padding = new Thickness(16, 6) };
        _probeButton.Classes.Add("accent");
        var copyReport = new Button { Content = Translator.T("diag_copy_btn"), Padding = new Thickness(14, 6) };
        var saveReport = new Button { Content = Translator.T("diag_save_btn"), Padding = new Thickness(14, 6) };
        var openLogs = new Button { Content = Translator.T("diag_open_logs_btn"), Padding = new Thickness(14, 6) };
        _supportStatus = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Opacity = 0.85, Margin = new Thickness(12, 0, 0, 0) };

        _probeButton.Click += async (_, _) => await RunProbeAsync();
        copyReport.Click += async (_, _) => await CopyReportAsync();
        saveReport.Click += async (_, _) => await SaveReportAsync();
        openLogs.Click += (_, _) => OpenLogsFolder();

        var reportButtons = new WrapPanel
        {
            Margin = new Thickness(0, 0, 0, 8),
            Children =
            {
                _probeButton, new Border { Width = 8 }, copyReport, new Border { Width = 8 }, saveReport,
                new Border { Width = 8 }, openLogs, _supportStatus
            }
        };

        // NoWrap keeps each report line intact for copying; the box is read-only but its text can
        // still be selected.
        _reportBox = new TextBox
        {
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.NoWrap,
            FontFamily = mono,
            FontSize = 12,
            UseFloatingWatermark = false
        };

        var supportTab = new DockPanel { Margin = new Thickness(12) };
        DockPanel.SetDock(supportIntro, Dock.Top);
        DockPanel.SetDock(reportButtons, Dock.Top);
        supportTab.Children.Add(supportIntro);
        supportTab.Children.Add(reportButtons);
        supportTab.Children.Add(_reportBox);

        // ---------------- Onglets ----------------

        var tabs = new TabControl
        {
            Items =
            {
                new TabItem { Header = Translator.T("diag_tab_apdu"), Content = monitorTab },
                new TabItem { Header = Translator.T("diag_tab_support"), Content = supportTab }
            }
        };

        var help = new HelpButton(HelpTopics.Diagnostics)
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 12, 14, 0)
        };

        // A plain Panel overlays the help button on the top-right corner above the tabs.
        Content = new Panel { Children = { tabs, help } };
        HelpWindow.AttachF1(this, () => HelpTopics.Diagnostics);

        // Existing entries are loaded first, then live updates are subscribed to.
        ReloadApduSnapshot();
        ApduLog.Shared.EntryAdded += OnApduEntryAdded;
        ApduLog.Shared.Cleared += OnApduCleared;
        // The shared log outlives this window, so the handlers are removed on close; otherwise the
        // log would keep the window reachable and keep posting to it.
        Closed += (_, _) =>
        {
            ApduLog.Shared.EntryAdded -= OnApduEntryAdded;
            ApduLog.Shared.Cleared -= OnApduCleared;
        };

        // Discarding the task loses no errors, because RunProbeAsync catches exceptions from the
        // report build inside its own try block.
        _ = RunProbeAsync();
    }

    /// <summary>
    /// Text cell placed in column col of the parent grid.
    /// </summary>
    private static TextBlock Cell(int col, string text)
    {
        var tb = new TextBlock { Text = text };
        tb[Grid.ColumnProperty] = col;
        return tb;
    }

    /// <summary>
    /// The snapshot is reversed before adding, so its last entry becomes row 0, the same end where
    /// OnApduEntryAdded inserts live entries.
    /// </summary>
    private void ReloadApduSnapshot()
    {
        _apduRows.Clear();
        foreach (var e in ApduLog.Shared.Snapshot().Reverse())
            _apduRows.Add(ApduRow.From(e));
        UpdateApduStatus();
    }

    private void OnApduEntryAdded(ApduLogEntry entry)
    {
        // The collection is bound to the ListBox, so it is changed only inside a UI-thread post,
        // whichever thread raised the event.
        Dispatcher.UIThread.Post(() =>
        {
            // The pause flag is read when the post runs, not when the event fired.
            if (_pauseCheck.IsChecked == true) return;
            _apduRows.Insert(0, ApduRow.From(entry));
            // Rows are trimmed from the end, the oldest side; with the cap reached, one insert
            // makes the count one over and exactly one row is removed.
            while (_apduRows.Count > ApduLog.DefaultMaxEntries)
                _apduRows.RemoveAt(_apduRows.Count - 1);
            UpdateApduStatus();
        });
    }

    private void OnApduCleared()
    {
        // Also posted, so it runs after inserts posted before it and leaves the list empty.
        Dispatcher.UIThread.Post(() =>
        {
            _apduRows.Clear();
            UpdateApduStatus();
        });
    }

    private void UpdateApduStatus()
    {
        _emptyApduHint.IsVisible = _apduRows.Count == 0;
        // The count is passed as a format argument to the localized text.
        _apduStatus.Text = Translator.T("diag_apdu_count", _apduRows.Count);
    }

    /// <summary>
    /// Precomputes every display string and brush so the item template only assigns them.
    /// </summary>
    private sealed record ApduRow(string TimeText, string KindText, string StatusWord,
        string DurationText, string DetailsText, IBrush KindBrush, IBrush SwBrush, IBrush RowBackground)
    {
        /// <summary>
        /// Resolved once in the static initializer and shared by all rows.
        /// </summary>
        private static readonly IBrush Transparent = ThemeBrushes.Transparent;
        private static readonly IBrush ErrorBg = ThemeBrushes.Get(ThemeColorKeys.ApduErrorBackground);
        private static readonly IBrush ConnectBg = ThemeBrushes.Get(ThemeColorKeys.ApduConnectBackground);
        private static readonly IBrush GreenBrush = ThemeBrushes.Get(ThemeColorKeys.ApduData);
        private static readonly IBrush RedBrush = ThemeBrushes.Get(ThemeColorKeys.ApduError);
        private static readonly IBrush BlueBrush = ThemeBrushes.Get(ThemeColorKeys.ApduConnect);
        private static readonly IBrush PurpleBrush = ThemeBrushes.Get(ThemeColorKeys.ApduRaw);
        private static readonly IBrush OrangeBrush = ThemeBrushes.Get(ThemeColorKeys.ApduEscape);
        private static readonly IBrush GrayBrush = ThemeBrushes.Get(ThemeColorKeys.ApduMuted);

        public static ApduRow From(ApduLogEntry e)
        {
            // Kinds not listed, the data exchanges, fall through to green.
            var kindBrush = e.Kind switch
            {
                ApduKind.Connect or ApduKind.Disconnect => BlueBrush,
                ApduKind.Raw => PurpleBrush,
                ApduKind.Escape => OrangeBrush,
                ApduKind.Error => RedBrush,
                _ => GreenBrush
            };
            var sw = e.StatusWord;
            // A null status word counts as success; any other value than exactly "9000", say
            // "6A82", gives a red status word and the error background.
            var okSw = sw is null or "9000";
            var swBrush = e.Kind == ApduKind.Error || !okSw ? RedBrush : GreenBrush;
            var rowBg = e.Kind == ApduKind.Error || !okSw
                ? ErrorBg
                : e.Kind is ApduKind.Connect or ApduKind.Disconnect ? ConnectBg : Transparent;
            // The description is appended after "  # ", or omitted when empty.
            var desc = string.IsNullOrEmpty(e.Description) ? "" : $"  # {e.Description}";
            // Multi-reader runs: the reader goes at the start of the Exchange
            // cell rather than as its own column.
            var who = string.IsNullOrEmpty(e.ReaderName) ? "" : $"[{e.ReaderName}] ";
            var details = $"{who}{e.ExchangeText}{desc}";
            // A missing status word shows as "—"; Disconnect replaces its blue kind brush with
            // grey. Trace for a Disconnect with no status word: okSw is true, swBrush is green,
            // kind text is grey, background is ConnectBg.
            return new ApduRow(e.TimeText, e.KindText, sw ?? "—", e.DurationText, details,
                e.Kind == ApduKind.Disconnect ? GrayBrush : kindBrush, swBrush, rowBg);
        }
    }

    /// <summary>
    /// Copies ApduLog.FormatAll rather than the rows, so entries dropped while paused are included.
    /// </summary>
    private async Task CopyApduAsync()
    {
        // With no clipboard available it returns without any status message.
        if (Clipboard is null) return;
        await Clipboard.SetTextAsync(ApduLog.Shared.FormatAll());
        _apduStatus.Text = Translator.T("diag_copied");
    }

    private async Task SaveApduAsync()
    {
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = Translator.T("diag_apdu_save"),
            SuggestedFileName = $"ntcs-apdu-{DateTime.Now:yyyyMMdd-HHmmss}.log",
            DefaultExtension = "log",
            FileTypeChoices = new[] { new FilePickerFileType("Log (*.log, *.txt)") { Patterns = new[] { "*.log", "*.txt" } } }
        });
        // Null when the user cancels the picker.
        if (file is null) return;
        try
        {
            await using var stream = await file.OpenWriteAsync();
            // Truncates first so overwriting a longer existing file leaves no stale trailing
            // bytes.
            stream.SetLength(0);
            // UTF-8 without a byte-order mark; the writer is disposed before the stream, and both
            // disposals run inside the try, so a failed final flush is also reported.
            await using var writer = new StreamWriter(stream, new System.Text.UTF8Encoding(false));
            await writer.WriteAsync(ApduLog.Shared.FormatAll());
            _apduStatus.Text = Translator.T("file_saved", file.Name);
        }
        catch (Exception ex)
        {
            // The failure text goes to the APDU status line instead of being thrown.
            _apduStatus.Text = Translator.T("file_export_failed", ex.Message);
        }
    }

    /// <summary>
    /// Builds the support report and writes it to the report box, disabling the probe button until
    /// it finishes.
    /// </summary>
    private async Task RunProbeAsync()
    {
        _probeButton.IsEnabled = false;
        _supportStatus.Text = Translator.T("diag_probing");
        try
        {
            var reader = _getSelectedReader();
            var lic = AppLicense.Service.License;
            // "DEMO" when no licence is loaded; otherwise type and highest allowed major version.
            var licSummary = lic is null ? "DEMO" : $"Licensed ({lic.Type}, max v{lic.MaxMajor}.x)";
            // The report is built on the thread pool so probing the reader does not block the UI;
            // the continuation returns to the UI thread to set the text.
            var report = await Task.Run(() => ReaderDiagnostics.BuildSupportReport(AppInfo.Version, licSummary, reader));
            _reportBox.Text = report;
            _supportStatus.Text = Translator.T("diag_probe_done");
        }
        catch (Exception ex)
        {
            _supportStatus.Text = Translator.T("vm_error", ex.Message);
        }
        finally
        {
            // Runs on success and failure alike, so the button cannot stay disabled.
            _probeButton.IsEnabled = true;
        }
    }

    private async Task CopyReportAsync()
    {
        if (Clipboard is null) return;
        // Copies whatever the box holds, which is empty if the first probe has not finished.
        await Clipboard.SetTextAsync(_reportBox.Text ?? "");
        _supportStatus.Text = Translator.T("diag_copied");
    }

    private async Task SaveReportAsync()
    {
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = Translator.T("diag_save_btn"),
            SuggestedFileName = $"ntcs-support-{DateTime.Now:yyyyMMdd-HHmmss}.txt",
            DefaultExtension = "txt",
            FileTypeChoices = new[] { new FilePickerFileType("Text (*.txt, *.log)") { Patterns = new[] { "*.txt", "*.log" } } }
        });
        if (file is null) return;
        try
        {
            await using var stream = await file.OpenWriteAsync();
            // Truncates first and writes UTF-8 without a byte-order mark, the same as
            // SaveApduAsync.
            stream.SetLength(0);
            await using var writer = new StreamWriter(stream, new System.Text.UTF8Encoding(false));
            await writer.WriteAsync(_reportBox.Text ?? "");
            _supportStatus.Text = Translator.T("file_saved", file.Name);
        }
        catch (Exception ex)
        {
            // The message appears in the support status line.
            _supportStatus.Text = Translator.T("file_export_failed", ex.Message);
        }
    }

    private void OpenLogsFolder()
    {
        try
        {
            var dir = AppLog.Shared.Directory;
            // Created first so the opener is not handed a missing folder.
            Directory.CreateDirectory(dir);
            // explorer.exe on Windows; open on macOS; xdg-open on Linux.
            if (OperatingSystem.IsWindows())
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"{dir}\"") { UseShellExecute = true });
            else if (OperatingSystem.IsMacOS())
                System.Diagnostics.Process.Start("open", new[] { dir });
            else
                System.Diagnostics.Process.Start("xdg-open", new[] { dir });
        }
        catch (Exception ex)
        {
            // Any failure, including a missing opener program, is shown in the support status
            // instead of being thrown.
            _supportStatus.Text = Translator.T("vm_error", ex.Message);
        }
    }
}
