/*
 * One constant: an 80-byte ceiling named MaxDataBytes.
 */
namespace Nfc.Core.Licensing;

public static class DemoLimits
{
    public const int MaxDataBytes = 80;
}
