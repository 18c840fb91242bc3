using System.Buffers;
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace Nfc.Tags;

/// <summary>
/// Which key a MIFARE Classic access condition allows for an action on a block.
/// </summary>
public enum KeyAccess
{
    /// <summary>
    /// Neither key.
    /// </summary>
    Never = 0b00,

    /// <summary>
    /// Key A only.
    /// </summary>
    KeyA = 0b01,

    /// <summary>
    /// Key B only.
    /// </summary>
    KeyB = 0b10,

    /// <summary>
    /// Key A or key B.
    /// </summary>
    KeyAB = 0b11
}

/// <summary>
/// Defines the type / capacity of a Mifare Classic tag.
/// </summary>
public enum MifareClassicType
{
    Mini,
    Classic1K,
    Classic4K
}
