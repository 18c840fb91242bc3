/*
 * Core tag operations: info, NDEF read, write and erase, wipe, password authentication, protection
 * and its removal.
 */
namespace Nfc.Core.Tags;

public interface INfcTag
{
    TagInfo Info { get; }

    Ndef.NdefMessage ReadNdef();

    void WriteNdef(Ndef.NdefMessage message);

    void EraseNdef();

    void Wipe();

    void Authenticate(byte[] password);

    void Protect(TagProtection protection);

    void RemovePasswordProtection();
}
