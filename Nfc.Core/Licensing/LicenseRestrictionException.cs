using Nfc.Core.Localization;

namespace Nfc.Core.Licensing;

/// <summary>Demo mode refused an action. Messages are already translated for the UI.</summary>
public sealed class LicenseRestrictionException(string message)
	: NfcException(message, null)
{
	/// <summary>
	/// Both factories translate when the exception is created, so the message stays in the language
	/// active at that moment.
	/// </summary>
	public static LicenseRestrictionException TooMuchData(int max, int actual) =>
		new(Translator.T("err_demo_size", max, actual));

	public static LicenseRestrictionException ProtectionUnavailable() =>
		new(Translator.T("err_demo_protection"));
}
