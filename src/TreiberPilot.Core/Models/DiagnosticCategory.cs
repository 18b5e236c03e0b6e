/*
 * Nine diagnostic categories; Stability is zero, so a value that was never set falls there.
 */
namespace TreiberPilot.Core.Models;

public enum DiagnosticCategory
{
    Stability = 0,
    Device = 1,
    BlueScreen = 2,
    Driver = 3,
    Storage = 4,
    Hardware = 5,
    Display = 6,
    SystemFiles = 7,
    Correlation = 8,
}
