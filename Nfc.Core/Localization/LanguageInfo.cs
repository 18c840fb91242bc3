/*
 * Pairs a language code with its native name, which ToString shows.
 */
namespace Nfc.Core.Localization;

public sealed record LanguageInfo(string Code, string NativeName)
{
	public override string ToString() => NativeName;
}
