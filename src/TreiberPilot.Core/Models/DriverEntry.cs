namespace TreiberPilot.Core.Models;
/// <summary>Ein Geraet gepaart mit seinem installierten Treiber (falls vorhanden).</summary>
public sealed record DriverEntry(HardwareDevice Device, InstalledDriver? Driver);
