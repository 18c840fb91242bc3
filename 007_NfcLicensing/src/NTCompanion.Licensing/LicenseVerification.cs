using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace Nfc.Licensing;

/// <summary>
/// Outcome of verifying a license blob.
/// </summary>
public enum LicenseStatus : int
{
    Valid                = 0,
    Missing              = 1,
    Malformed            = 2,
    UnsupportedFormat    = 3,
    WrongProduct         = 4,
    InvalidSignature     = 5,
    VersionTooNew        = 6,
    Revoked              = 7,
}
