using System.Text.Json;
using Nfc.Core.Security;

namespace Nfc.Core.Licensing;

/// <summary>Keeps the activated licence in the data directory, protected per device.</summary>
public sealed class LicenseStore
{
	public enum LoadResult { Missing, Loaded, Unreadable }

	private readonly string _directory;
	private readonly SecretProtector _protector;

	public LicenseStore(string dataDirectory) => (_directory, _protector) = (dataDirectory, new SecretProtector(dataDirectory));

	private string FilePath => Path.Combine(_directory, "license.dat");

	public LoadResult Load(out StoredLicense? license)
	{
		license = null;
		if (!File.Exists(FilePath)) return LoadResult.Missing;
		var json = _protector.Unprotect(File.ReadAllText(FilePath));
		try { license = json is null ? null : JsonSerializer.Deserialize<StoredLicense>(json); }
		catch (JsonException) { }
		return license is null ? LoadResult.Unreadable : LoadResult.Loaded;
	}

	public void Save(StoredLicense license)
	{
		Directory.CreateDirectory(_directory);
		File.WriteAllText(FilePath, _protector.Protect(JsonSerializer.Serialize(license)));
	}

	public void Delete() => File.Delete(FilePath);
}
