using TreiberPilot.Core.Models;

namespace TreiberPilot.Core.Interfaces;

/// <summary>
/// Liest ohne Systemzugriff die CM-Problemcodes aller erkannten Geräte und meldet, welche Treiber-Reparatur sie tatsächlich beheben kann.
/// Reine Bestandsaufnahme; sie führt nichts aus und installiert nichts.
/// </summary>
public interface IDeviceErrorAnalyzer
{
    /// <summary>
    /// It is synchronous and takes no token, because it works only on the devices passed in.
    /// </summary>
    IReadOnlyList<DeviceErrorFinding> Analyze(IReadOnlyList<HardwareDevice> devices);
}
