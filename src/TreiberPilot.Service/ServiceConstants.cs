namespace TreiberPilot.Service;

/// <summary>
/// Konstanten des Windows-Dienstes.
/// </summary>
public static class ServiceConstants
{
    /// <summary>Systemweiter Name des Dienstes, den Installer und Updates verwenden.</summary>
    public const string ServiceName = "TreiberPilotService";
}
