namespace Nfc.Core.Records;

public interface IMirrorItem
{
    Nfc.Core.Tags.MirrorMode Mirror { get; }
}

public enum PhoneSupport { Full, Partial, None }
