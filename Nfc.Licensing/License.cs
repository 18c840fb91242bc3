using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Nfc.Licensing;

/// <summary>
/// Zero names no type, so a default value matches no member.
/// </summary>
public enum LicenseType : byte { Personal = 1, Business = 2, PersonalPro = 3 }

/// <summary>
/// Optional capability bits a license blob may carry. An absent bit on a
/// payload that otherwise verifies simply means the holder doesn't have
/// that capability — the blob stays valid, the features stay off.
///
/// Bit values are load-bearing: new features take new bits, never
/// renumber an existing one.
/// </summary>
[Flags]
public enum LicenseFeature : uint
{
    None = 0,

    Base = 1,

    AdvancedFeatures = 2,

    NewTagTechnologies = 4,

    /// <summary>
    /// Sets every bit, including ones no feature uses yet.
    /// </summary>
    All = uint.MaxValue,
}
