/*
 * Holds the license state for the running app. Load reads the stored name and key and verifies
 * them for AppMajor. Activate verifies a new pair and saves it only when it is valid. Remove
 * deletes the stored license. Each of these three updates Current and StoredLicenseUnreadable
 * before raising Changed. UpdateVerifier swaps in a new verifier and then reloads.
 */
using Nfc.Licensing;

namespace Nfc.Core.Licensing;

public sealed class LicenseService
{
	private readonly LicenseStore _store;
	private LicenseVerifier _verifier;

	public LicenseService(LicenseStore store, LicenseVerifier verifier, int appMajor) =>
		(_store, _verifier, AppMajor) = (store, verifier, appMajor);

	public int AppMajor { get; }
	public LicenseCheck? Current { get; private set; }
	public bool StoredLicenseUnreadable { get; private set; }
	public bool IsLicensed => Current?.IsValid == true;
	public bool IsDemo => !IsLicensed;
	public LicenseInfo? License => IsLicensed ? Current!.Info : null;
	public bool IsFeatureAvailable(LicenseFeature feature) => License?.Has(feature) != false;

	public event System.EventHandler? Changed;

	public void Load()
	{
		var result = _store.Load(out var stored);
		StoredLicenseUnreadable = result == LicenseStore.LoadResult.Unreadable;
		// With nothing stored, Current becomes null, so IsLicensed is false and IsDemo is true.
		Current = stored is null ? null : _verifier.Verify(stored.Name, stored.Key, AppMajor);
		Changed?.Invoke(this, EventArgs.Empty);
	}

	public LicenseCheck Check(string name, string key) => _verifier.Verify(name, key, AppMajor);

	/// <summary>
	/// Podmienia weryfikator i ponownie wczytuje zapisaną licencję.
	/// Stary weryfikator jest zwalniany.
	/// </summary>
	public void UpdateVerifier(LicenseVerifier verifier)
	{
		LicenseVerifier old = _verifier;
		_verifier = verifier;
		// The old verifier is disposed only after the field points at the new one, so the Load
		// below verifies with the new verifier.
		old.Dispose();
		Load();
	}

	public LicenseCheck Activate(string name, string key)
	{
		var check = Check(name, key);
		if (!check.IsValid) return check;
		// The name is saved trimmed and the key normalized, so the next Load verifies the same
		// canonical form.
		_store.Save(new StoredLicense(name.Trim(), NormalizeKey(key)));
		Current = check;
		StoredLicenseUnreadable = false;
		Changed?.Invoke(this, EventArgs.Empty);
		return check;
	}

	public void Remove()
	{
		_store.Delete();
		Current = null;
		StoredLicenseUnreadable = false;
		Changed?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// A key that LicenseKeyCodec can parse is re-formatted into the codec's own layout. Any other
	/// key is only trimmed.
	/// </summary>
	private static string NormalizeKey(string key) =>
		LicenseKeyCodec.TryParse(key, out var raw) ? LicenseKeyCodec.Format(raw) : key.Trim();

	/// <summary>Major version of a version string such as "2.1", "2.1.0" or "2.1.0.5" — the part licenses are bound to.</summary>
	public static int ParseMajor(string version) =>
		int.TryParse(version?.Split('.', 2)[0], out int major) && major > 0 ? major : 1;
}

public sealed record StoredLicense(string Name, string Key);
