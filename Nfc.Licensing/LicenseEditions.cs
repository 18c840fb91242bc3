using System.Numerics;

namespace Nfc.Licensing;

/// <summary>Editions (<see cref="LicenseType"/>) and the features they carry.</summary>
public static class LicenseEditions
{
    public static bool IsKnown(LicenseType type) => Enum.IsDefined(type);

    public static LicenseFeature DefaultFeatures(LicenseType type) => type switch
    {
        LicenseType.Business => LicenseFeature.All,
        LicenseType.PersonalPro => LicenseFeature.Base | LicenseFeature.AdvancedFeatures | LicenseFeature.NewTagTechnologies,
        _ => LicenseFeature.Base
    };

    public static bool IsAll(LicenseFeature features) => features == LicenseFeature.All;

    /// <summary>Each feature bit set besides <see cref="LicenseFeature.Base"/>, known or not.</summary>
    public static IEnumerable<LicenseFeature> Included(LicenseFeature features) =>
        Enumerable.Range(1, 31).Select(i => (LicenseFeature)(1u << i)).Where(f => (features & f) != 0);

    /// <summary>Short code of a feature bit this build has no name for.</summary>
    public static string FeatureCode(LicenseFeature feature) => $"F{BitOperations.TrailingZeroCount((uint)feature)}";
}
