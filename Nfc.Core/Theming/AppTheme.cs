/*
 * Lists the selectable application themes, each with an explicit fixed integer value.
 */
namespace Nfc.Core.Theming;

public enum AppTheme
{
    System = 0,
    Light = 1,
    Dark = 2,
    Graphite = 3,
    Midnight = 4,
    Nord = 5,
    Black = 6,
}
