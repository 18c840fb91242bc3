using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace Nfc.Core.Localization;

public sealed class Translator : INotifyPropertyChanged
{
	public const string DefaultLanguage = "en";

	public static Translator Instance { get; } = new();

	public static IReadOnlyList<LanguageInfo> Languages { get; } =
	[
		new("en", "English"),
		new("pl", "Polski"),
		new("de", "Deutsch"),
		new("es", "Español"),
		new("fr", "Français"),
	];

	private readonly Dictionary<string,string> _english;
	private Dictionary<string,string> _current;
	private string _language = DefaultLanguage;

	// ── INotifyPropertyChanged (XAML bindings read Item[] and Language) ──
	public event PropertyChangedEventHandler? PropertyChanged;

	/// <summary>
	/// Raised after the language changes and all live subscribers have been refreshed —
	/// after <see cref="PropertyChanged"/>. Lets non-UI models rebuild state that was
	/// composed from translations (the ViewModels call <see cref="Subscribe"/> and do not need this).
	/// </summary>
	public event EventHandler? LanguageChanged;

	// ── Language ──────────────────────────────────────────────────────────
	/// <summary>Unknown codes fall back to the default language instead of throwing.</summary>
	public string Language
	{
		get => _language;
		set
		{
			// Setting the language already in use raises no events and refreshes nothing.
			string next = Languages.Any(l => l.Code == value) ? value : DefaultLanguage;
			if (next == _language) return;

			_language = next;
			// English is loaded once and shared. Other languages are read from the embedded
			// resource on every switch.
			_current = next == DefaultLanguage ? _english : LoadStrings(next);

			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Language)));
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
			// An empty property name tells bindings that every property changed.
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));

			// Order matters: bindings update first, then subscribers, and LanguageChanged fires
			// last.
			RefreshSubscribers();
			LanguageChanged?.Invoke(this, EventArgs.Empty);
		}
	}

	public string this[string key] => Get(key);

	/// <summary>
	/// The initial language code matching from the OS, e.g. for a first-run language
	/// selection. Checks the current UI culture first (Windows: user locale), then common
	/// Unix environment variables. Format of Unix values: lang[_REGION][.ENCODING][@MODIFIER].
	/// </summary>
	public static string SystemLanguage() => MatchLanguage(
		CultureInfo.CurrentUICulture.TwoLetterISOLanguageName,
		Environment.GetEnvironmentVariable("LC_ALL"),
		Environment.GetEnvironmentVariable("LC_MESSAGES"),
		Environment.GetEnvironmentVariable("LANG"),
		Environment.GetEnvironmentVariable("LANGUAGE"));

	/// <summary>
	/// The first meaningful candidate, normalized to its bare code, when it names a
	/// supported language; "en" otherwise. Skips the "C", "POSIX" and invariant ("iv")
	/// locales. Accepts values such as lang_REGION, lang-REGION, lang.ENCODING,
	/// lang@MODIFIER, or ':' lists.
	/// </summary>
	public static string MatchLanguage(params string?[] candidates)
	{
		foreach (string? candidate in candidates)
		{
			if (string.IsNullOrWhiteSpace(candidate)) continue;
			foreach (string value in candidate.Split(':', StringSplitOptions.RemoveEmptyEntries))
			{
				// For example, "pl_PL.UTF-8" and "de-AT" reduce to "pl" and "de".
				string code = value.Split('_', '-', '.', '@')[0].Trim().ToLowerInvariant();
				// The first value that is not skipped decides the result. An unsupported one gives
				// "en" without trying later candidates, so "sv:pl" yields "en".
				if (code is not ("c" or "posix" or "iv"))
					return Languages.Any(l => l.Code == code) ? code : DefaultLanguage;
			}
		}
		return DefaultLanguage;
	}

	// ── Lookup ────────────────────────────────────────────────────────────
	public string Get(string key) => _current.TryGetValue(key, out var v) || _english.TryGetValue(key, out v) ? v : key;

	/// <summary>
	/// Translates <paramref name="key"/>, filling its {0}, {1}, ... placeholders with
	/// <paramref name="args"/>. Prefer this over a bare <see cref="string.Format"/> of
	/// <see cref="Get(string)"/>:
	/// <code>Translator.T("loaded_bytes", data.Length)</code>
	/// </summary>
	public static string T(string key, params object[] args)
	{
		string text = Instance.Get(key);
		// Without args the text is returned unformatted, so literal braces in it do not throw.
		return args.Length == 0 ? text : string.Format(CultureInfo.CurrentCulture, text, args);
	}

	// ── Live refresh ──────────────────────────────────────────────────────
	public static void Subscribe(ILocalizable item)
	{
		// Weak references keep the list from holding subscribers alive. Dead entries are pruned on
		// the next language change.
		lock (Instance._subscribers)
			Instance._subscribers.Add(new WeakReference<ILocalizable>(item));
	}

	private readonly List<WeakReference<ILocalizable>> _subscribers = new();

	private void RefreshSubscribers()
	{
		// Targets are collected under the lock and refreshed outside it. A callback that calls
		// Subscribe then never modifies the list while it is being enumerated.
		var live = new List<ILocalizable>();
		lock (_subscribers)
		{
			_subscribers.RemoveAll(w => !w.TryGetTarget(out _));
			foreach (var w in _subscribers)
				if (w.TryGetTarget(out var t)) live.Add(t);
		}
		foreach (var t in live) t.RefreshLocalization();
	}

	// ── Loading ───────────────────────────────────────────────────────────
	public static Dictionary<string, string> LoadStrings(string code)
	{
		using Stream? stream = typeof(Translator).Assembly.GetManifestResourceStream("Nfc.Core.Localization." + code + ".json");
		// A missing resource yields an empty table, so every lookup falls back to English.
		if (stream == null) return new();
		return JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? new();
	}

	private Translator()
	{
		_english = LoadStrings(DefaultLanguage);
		_current = _english;
	}
}
