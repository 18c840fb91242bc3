using System.Buffers;
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace Nfc.Tags;

/// <summary>
/// Defines how a keys within a Mifare Classic (Legacy) sector can be accessed.
/// </summary>
public enum KeyAccess
{
    /// <summary>
    /// Never, Never
    /// </summary>
    Never = 0b00,

    /// <summary>
    /// KeyA, KeyA
    /// </summary>
    KeyA = 0b01,

    /// <summary>
    /// KeyB, KeyB
    /// </summary>
    KeyB = 0b10,

    /// <summary>
    /// KeyA, KeyB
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
