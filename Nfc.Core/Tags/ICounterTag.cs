/*
 * Tag whose counter can be disabled, reporting the result as a bool.
 */
namespace Nfc.Core.Tags;

public interface ICounterTag
{
    bool DisableCounter();
}
