/*
 * Defines the NFC error types, all deriving from NfcException, so one catch of the base class
 * handles any of them; the types with fixed messages get their text from Translator.T by key
 * instead of from the caller.
 */
using Nfc.Core.Localization;

namespace Nfc.Core;

public class NfcException : Exception
{
    public NfcException(string message, Exception? inner = null) : base(message, inner) { }
}

public class TagCommunicationException : NfcException
{
    public TagCommunicationException(string message, Exception? inner = null) : base(message, inner) { }
}

public class TagFormatException : NfcException
{
    public TagFormatException(string message) : base(message, null) { }
}

public class TagProtectedException : NfcException
{
    public TagProtectedException() : base(Translator.T("err_tag_locked")) { }
}

public class CapacityExceededException : NfcException
{
    /// <summary>
    /// Both counts are passed to the message as arguments and also kept in Required and Capacity,
    /// so handlers can read the numbers without parsing text.
    /// </summary>
    public CapacityExceededException(int required, int capacity)
        : base(Translator.T("err_capacity", required, capacity)) => (Required, Capacity) = (required, capacity);

    public int Required { get; }
    public int Capacity { get; }
}

public class TagPasswordRequiredException : NfcException
{
    public TagPasswordRequiredException() : base(Translator.T("err_pw_required")) { }
}

public class TagAuthenticationException : NfcException
{
    public TagAuthenticationException(Exception? inner = null) : base(Translator.T("err_pw_wrong"), inner) { }
}
