using Nfc.Core.Ndef;
using Nfc.Core.Records;

using static Nfc.Core.Localization.Translator;

namespace Nfc.Records;

public enum EmailKind { Work, Home }
public enum PhoneKind { Mobile, Work, Home }
