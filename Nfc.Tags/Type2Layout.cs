using Nfc.Core.Tags;

namespace Nfc.Tags;

/// <summary>Geometry and capability of an NFC Forum Type 2 tag.</summary>
public sealed record Type2Layout(string Name, byte CcSize, int UserEndPage, int? DynLockPage, int? CfgPage, TagFeatures Features)
{
    /// <summary>User data capacity in bytes: (UserEndPage − 4) × 4.</summary>
    public int MaxNdefBytes => (UserEndPage - 4) * 4;

    /// <summary>Total memory pages including config pages (for dumps).</summary>
    public int TotalPages => CfgPage is int cfg ? cfg + 4 : DynLockPage is int dyn ? dyn + 1 : UserEndPage;
}
