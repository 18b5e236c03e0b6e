namespace TreiberPilot.Core.Models;

public enum ProFeature
{
    /// <summary>
    /// Zero is the default value, so an unset feature reads as DriverInstall.
    /// </summary>
    DriverInstall = 0,
    OfflineMode = 1,
    ScheduledMaintenance = 2,
    Watchlist = 3,
    ExportPdf = 4,
}
