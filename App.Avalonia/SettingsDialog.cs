/*
 * Builds the settings window in code, fills its controls from the loaded AppSettings and writes
 * them back on Save. The two theme combos apply a live preview on each selection change. The theme
 * captured at construction is put back in OnClosed unless _saved was set, and only a fully
 * successful OnSave sets it. Save checks the default password first, then copies every control
 * into freshly loaded settings, reconfigures the shared log, persists, reapplies the theme and
 * closes with true. The signal test plays three signal kinds through the speaker and/or a reader
 * looked up by the name given to the constructor.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using App.Avalonia.Themes;
using Nfc.Core.Help;
using Nfc.Core.Localization;
using Nfc.Core.Tags;
using Nfc.Core.Theming;

namespace App.Avalonia;

/// <summary>
/// Settings: appearance, the default tag password, the audible and reader signals,
/// max programming attempts, autosave and diagnostic logging.
/// </summary>
public sealed class SettingsDialog : Window
{
	private readonly ComboBox _theme;
	private readonly ComboBox _systemDark;
	/// <summary>
	/// Theme and system-dark choice as loaded, kept so closing without saving can undo the live
	/// preview.
	/// </summary>
	private readonly AppTheme _originalTheme;
	private readonly AppTheme _originalSystemDark;
	/// <summary>
	/// Set only at the end of a successful OnSave; OnClosed reads it to decide whether to revert
	/// the theme.
	/// </summary>
	private bool _saved;
	private readonly CheckBox _enabled;
	private readonly TextBox _password;
	private readonly TextBlock _error;
	private readonly CheckBox _sound;
	private readonly CheckBox _readerSignal;
	private readonly TextBlock _testStatus;
	private readonly CheckBox _autosave;
	private readonly NumericUpDown _retries;
	private readonly CheckBox _logEnabled;
	private readonly TextBox _logDir;
	/// <summary>
	/// Reader name handed to the reader lookup in TestSignalsAsync; null when the parameterless
	/// constructor is used.
	/// </summary>
	private readonly string? _readerName;

	public SettingsDialog() : this(null)
	{
	}

	public SettingsDialog(string? readerName)
	{
		_readerName = readerName;
		Title = Translator.T("ui_settings");
		Icon = new WindowIcon(global::Avalonia.Platform.AssetLoader.Open(new Uri("avares://NfcTagCreatorStudio/Assets/app.ico")));
		Width = 520;
		SizeToContent = SizeToContent.Height;
		CanResize = false;
		WindowStartupLocation = WindowStartupLocation.CenterOwner;

		var loaded = AppSettings.Load();
		// Remember the state as loaded so Cancel/X can restore the live preview (see OnClosed).
		_originalTheme = loaded.Theme;
		// Normalized the same way SelectedSystemDark normalizes, so the value restored on close
		// has the same form as one produced by the combo.
		_originalSystemDark = ThemeCatalog.NormalizeSystemDark(loaded.SystemDarkTheme);

		_theme = new ComboBox {
			ItemsSource = ThemeCatalog.Selectable,
			ItemTemplate = ThemeSwatch.Template,
			SelectedItem = Enum.IsDefined(loaded.Theme) ? loaded.Theme : AppTheme.System,
			MinWidth = 220
		};
		_systemDark = new ComboBox {
			ItemsSource = ThemeCatalog.DarkThemes,
			ItemTemplate = ThemeSwatch.Template,
			SelectedItem = _originalSystemDark,
			MinWidth = 220
		};

		// Declared outside the initializer so the label can be assigned inline and later reached
		// by Sync.
		TextBlock systemDarkLabel;
		var theme = new Grid {
			ColumnDefinitions = new ColumnDefinitions("Auto,Auto"),
			RowDefinitions = new RowDefinitions("Auto,Auto"),
			ColumnSpacing = 8,
			RowSpacing = 6,
			Children = {
				new TextBlock { Text = Translator.T("set_theme"), VerticalAlignment = VerticalAlignment.Center },
				_theme.With(cb => Grid.SetColumn(cb, 1)),
				(systemDarkLabel = new TextBlock { Text = Translator.T("set_theme_system_dark"), VerticalAlignment = VerticalAlignment.Center }).With(r => { Grid.SetRow(r, 1); }),
				_systemDark.With(cb => { Grid.SetRow(cb, 1); Grid.SetColumn(cb, 1); }),
			}
		};
		// The dark-theme choice only matters while following the system theme, so it is disabled
		// and its label dimmed to half opacity otherwise.
		void Sync() {
			bool isSystem = SelectedTheme == AppTheme.System;
			_systemDark.IsEnabled = isSystem;
			systemDarkLabel.Opacity = isSystem ? 1.0 : 0.5;
		}
		// Run once so the initial enabled state matches the loaded theme before any selection
		// event fires.
		Sync();
		// Preview the choice as soon as it changes, so the dialog shows what applies on Save; Cancel/X reverts.
		_theme.SelectionChanged += (_, _) => { Sync(); AppSettings.ApplyTheme(SelectedTheme, SelectedSystemDark); };
		_systemDark.SelectionChanged += (_, _) => AppSettings.ApplyTheme(SelectedTheme, SelectedSystemDark);

		_enabled = new CheckBox { Content = Translator.T("set_default_pw"), IsChecked = loaded.DefaultPasswordEnabled };
		_password = PasswordBox.Create(Translator.T("ui_password_watermark"));
		_password.Text = loaded.DefaultPassword ?? "";
		_error = new TextBlock { Foreground = ThemeBrushes.TextAlert, TextWrapping = TextWrapping.Wrap, IsVisible = false };

		var generate = new Button { Content = Translator.T("ui_generate"), VerticalAlignment = VerticalAlignment.Stretch };
		// Reveals the password so the user can see the value that was generated.
		generate.Click += (_, _) => { _password.Text = TagPassword.Generate(); _password.RevealPassword = true; };
		var passwordRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 6,
			Children = { _password, generate.With(b => Grid.SetColumn(b, 1)) } };
		// Initial state from the loaded flag; the handler below keeps the row in step afterwards.
		passwordRow.IsEnabled = _enabled.IsChecked ?? false;
		_enabled.IsCheckedChanged += (_, _) => passwordRow.IsEnabled = _enabled.IsChecked ?? false;

		_sound = new CheckBox { Content = Translator.T("set_sound"), IsChecked = loaded.SoundEnabled };
		_readerSignal = new CheckBox { Content = Translator.T("set_reader_signal"), IsChecked = loaded.ReaderSignalEnabled };
		_testStatus = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
		var test = new Button { Content = Translator.T("set_signal_test") };
		// The button is disabled for the whole run so a second click cannot start overlapping
		// signal sequences; finally re-enables it even if the test throws.
		test.Click += async (_, _) => {
			test.IsEnabled = false;
			try { await TestSignalsAsync(); }
			finally { test.IsEnabled = true; }
		};
		var signalTestRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { test, _testStatus } };

		_autosave = new CheckBox {
			Content = Translator.T("set_autosave"),
			IsChecked = loaded.AutosaveEnabled
		};
		// Loaded retries are clamped to the control's range, e.g. 9 becomes 5 and -1 becomes 0.
		_retries = new NumericUpDown {
			Minimum = 0, Maximum = 5, Increment = 1, FormatString = "0",
			Value = Math.Clamp(loaded.Retries, 0, 5),
			MinWidth = 120
		};
		var retries = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
			Children = { new TextBlock { Text = Translator.T("set_retries"), VerticalAlignment = VerticalAlignment.Center }, _retries } };
		_logEnabled = new CheckBox {
			Content = Translator.T("set_log_enabled"),
			IsChecked = loaded.LogEnabled
		};
		var logDirLabel = new TextBlock { Text = Translator.T("set_log_dir"), FontSize = 12 };
		_logDir = new TextBox {
			Text = loaded.LogDirectory ?? "",
			Watermark = Nfc.Core.Diagnostics.AppLog.DefaultDirectory,
			UseFloatingWatermark = false
		};
		var browseLog = new Button { Content = Translator.T("set_log_dir_browse"), VerticalAlignment = VerticalAlignment.Stretch };
		browseLog.Click += async (_, _) => {
			var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions {
				Title = Translator.T("set_log_dir"), AllowMultiple = false
			});
			// A cancelled picker or a folder without a local path leaves the text unchanged.
			if (folders.Count > 0 && folders[0].TryGetLocalPath() is { } path) _logDir.Text = path;
		};
		var logDirRow = new Grid {
			ColumnDefinitions = new ColumnDefinitions("*,Auto"),
			ColumnSpacing = 6,
			Children = { _logDir, browseLog.With(b => Grid.SetColumn(b, 1)) }
		};
		// Initial state from the loaded flag; the handler keeps label and row in step afterwards.
		logDirLabel.IsEnabled = _logEnabled.IsChecked ?? false;
		logDirRow.IsEnabled = _logEnabled.IsChecked ?? false;
		_logEnabled.IsCheckedChanged += (_, _) => {
			bool on = _logEnabled.IsChecked ?? false;
			logDirLabel.IsEnabled = on;
			logDirRow.IsEnabled = on;
		};
		HelpWindow.AttachF1(this, () => HelpTopics.Settings);

		// IsDefault lets Enter trigger Save, and IsCancel lets Escape trigger Cancel.
		var ok = new Button { Content = Translator.T("set_save"), Padding = new Thickness(18, 6), IsDefault = true };
		ok.Classes.Add("accent");
		var cancel = new Button { Content = Translator.T("dlg_cancel"), Padding = new Thickness(18, 6), IsCancel = true };
		ok.Click += (_, _) => OnSave();
		cancel.Click += (_, _) => Close(false);

		Content = new StackPanel { Margin = new Thickness(20), Spacing = 10, Children = {
			new DockPanel { Children = {
				HelpButton.Docked(new HelpButton(HelpTopics.Settings), Dock.Right),
				new TextBlock { Text = Translator.T("set_appearance_title"), FontSize = 16, FontWeight = FontWeight.SemiBold }
			} },
			theme,
			new TextBlock { Text = Translator.T("set_protection_title"), FontSize = 16, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0,10,0,0) },
			_enabled, passwordRow,
			new TextBlock { Text = Translator.T("set_default_pw_info"), Opacity = 0.8, FontSize = 12, TextWrapping = TextWrapping.Wrap },
			new TextBlock { Text = Translator.T("set_signal_title"), FontSize = 16, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0,10,0,0) },
			_sound, _readerSignal,
			new TextBlock { Text = Translator.T("set_signal_info"), Opacity = 0.8, FontSize = 12, TextWrapping = TextWrapping.Wrap },
			signalTestRow,
			new TextBlock { Text = Translator.T("set_programming_title"), FontSize = 16, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0,10,0,0) },
			retries,
			new TextBlock { Text = Translator.T("set_retries_info"), Opacity = 0.8, FontSize = 12, TextWrapping = TextWrapping.Wrap },
			new TextBlock { Text = Translator.T("set_files_title"), FontSize = 16, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0,10,0,0) },
			_autosave,
			new TextBlock { Text = Translator.T("set_autosave_info"), Opacity = 0.8, FontSize = 12, TextWrapping = TextWrapping.Wrap },
			new TextBlock { Text = Translator.T("set_diagnostics_title"), FontSize = 16, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0,10,0,0) },
			_logEnabled,
			logDirLabel,
			logDirRow,
			new TextBlock { Text = Translator.T("set_log_dir_info"), Opacity = 0.8, FontSize = 12, TextWrapping = TextWrapping.Wrap },
			_error,
			new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right,
				Margin = new Thickness(0,10,0,0), Children = { ok, cancel } }
		}};
	}

	/// <summary>Plays the correct, wrong and unavailable signals in turn on the speaker and/or the active reader.</summary>
	private async Task TestSignalsAsync()
	{
		// Uses the current checkbox states, not saved settings, so unsaved choices can be tried
		// out.
		bool sound = _sound.IsChecked ?? false;
		var reader = (_readerSignal.IsChecked ?? false) ? Nfc.Reader.Pcsc.AcsReaderSignal.TryCreate(_readerName) : null;
		// A problem is recorded when the reader signal is checked but no reader object could be
		// created.
		string? problem = (_readerSignal.IsChecked ?? false) && reader == null ? Translator.T("set_signal_no_reader") : null;
		// With nothing to play, only a status message is shown, either the reader problem or the
		// "none" text.
		if (!sound && reader == null) { _testStatus.Text = problem ?? Translator.T("set_signal_none"); return; }
		foreach (var kind in new[] { Nfc.Core.Signals.SignalKind.Success, Nfc.Core.Signals.SignalKind.Error, Nfc.Core.Signals.SignalKind.Warning }) {
			// The status key is built from the kind's name, e.g. Success gives
			// "set_signal_success".
			_testStatus.Text = Translator.T("set_signal_" + kind.ToString().ToLowerInvariant());
			if (sound) Signals.SoundPlayers.Shared.Play(kind);
			if (reader != null) {
				// Task.Run keeps the blocking send off the UI thread; an NfcException keeps its
				// message and drops the reader for the remaining kinds, while other exceptions
				// leave the method.
				try { await Task.Run(() => reader.Send(kind)); }
				catch (Nfc.Core.NfcException ex) { problem = ex.Message; reader = null; }
			}
			// A 700 ms gap separates the signals, so the three kinds take about 2.1 seconds.
			await Task.Delay(700);
		}
		// Clears the status after a clean run, or leaves the last reader problem visible.
		_testStatus.Text = problem ?? "";
	}

	private void OnSave()
	{
		bool enabled = _enabled.IsChecked ?? false;
		string pw = _password.Text ?? "";
		// The password is only validated when the default password is enabled; an invalid one
		// shows the parser's error and keeps the dialog open without saving anything.
		if (enabled && !TagPassword.TryParse(pw, out _, out var err)) { ShowError(err!); return; }
		// Any failure below shows the exception message and returns, so the dialog stays open and
		// _saved stays false.
		try {
			// Starts from settings loaded now rather than the copy read at construction.
			var s = AppSettings.Load();
			s.Theme = SelectedTheme;
			s.SystemDarkTheme = SelectedSystemDark;
			s.DefaultPasswordEnabled = enabled;
			// Enabled means the password was already validated. When disabled, a valid password is
			// still kept and an empty box clears it. A non-empty invalid one leaves the stored
			// value untouched.
			if (enabled || TagPassword.TryParse(pw, out _, out _)) s.DefaultPassword = pw;
			else if (string.IsNullOrEmpty(pw)) s.DefaultPassword = null;
			s.SoundEnabled = _sound.IsChecked ?? false;
			s.ReaderSignalEnabled = _readerSignal.IsChecked ?? false;
			s.AutosaveEnabled = _autosave.IsChecked ?? false;
			// A null value counts as 0, and the clamp keeps the stored count within 0 to 5.
			s.Retries = (int)Math.Clamp(_retries.Value ?? 0, 0, 5);
			s.LogEnabled = _logEnabled.IsChecked ?? false;
			string logDir = (_logDir.Text ?? "").Trim();
			s.LogDirectory = string.IsNullOrEmpty(logDir) ? null : logDir;
			// The directory is set before file logging is switched on, so logging starts in the
			// chosen location.
			Nfc.Core.Diagnostics.AppLog.Shared.ConfigureDirectory(s.LogDirectory);
			Nfc.Core.Diagnostics.AppLog.Shared.EnableFileLogging(s.LogEnabled);
			AppSettings.Save(s);
			AppSettings.ApplyTheme(s.Theme, s.SystemDarkTheme);
			// Set only after saving and applying succeeded, so OnClosed does not revert the theme
			// just saved.
			_saved = true;
		} catch (Exception ex) { ShowError(Translator.T("set_pw_store_failed", ex.Message)); return; }
		Close(true);
	}

	/// <summary>
	/// Without a selected AppTheme, System is used.
	/// </summary>
	private AppTheme SelectedTheme => _theme.SelectedItem is AppTheme t ? t : AppTheme.System;

	/// <summary>
	/// Without a selected AppTheme, Dark is used; otherwise the selection is normalized.
	/// </summary>
	private AppTheme SelectedSystemDark =>
		_systemDark.SelectedItem is AppTheme t ? ThemeCatalog.NormalizeSystemDark(t) : AppTheme.Dark;

	protected override void OnClosed(EventArgs e)
	{
		// Dismissed without saving (Cancel, Escape, or the X button): put the previously applied theme back,
		// undoing any live preview made by the theme combos.
		if (!_saved) AppSettings.ApplyTheme(_originalTheme, _originalSystemDark);
		base.OnClosed(e);
	}

	/// <summary>
	/// The message stays visible until replaced; a successful save closes the window instead of
	/// hiding it.
	/// </summary>
	private void ShowError(string message) { _error.Text = message; _error.IsVisible = true; }
}
