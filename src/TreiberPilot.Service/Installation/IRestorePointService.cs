namespace TreiberPilot.Service.Installation;

/// <summary>
/// Legt einen Windows-Wiederherstellungspunkt an, <b>bevor</b> Windows einen Treiber wechselt.
/// </summary>
public interface IRestorePointService
{
    /// <summary>
    /// Antwortet mit einem nutzersichtbaren Satz - die Installation wird nie deswegen abgebrochen.
    /// </summary>
    string TryCreate(string description);
}
