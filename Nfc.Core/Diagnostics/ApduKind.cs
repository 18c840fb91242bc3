/*
 * Categories of reader exchange: connect, APDU, raw, escape, disconnect and error.
 */
namespace Nfc.Core.Diagnostics;

public enum ApduKind { Connect, Apdu, Raw, Escape, Disconnect, Error }
