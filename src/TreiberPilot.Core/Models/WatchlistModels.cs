using TreiberPilot.Core.Enums;

namespace TreiberPilot.Core.Models;

/// <summary>
/// Ein beobachteter Treiber-Eintrag (Pro-Feature <see cref="ProFeature.Watchlist"/>). Die
/// Kennung ist die Instanz-ID des Geräts.
/// </summary>
/// <param name="DeviceInstanceId">Instanz-ID des Geräts.</param>
/// <param name="DeviceName">Anzeigename zum Zeitpunkt des Hinzufügens.</param>
/// <param name="AddedAt">Zeitpunkt des Hinzufügens.</param>
/// <param name="LastCheckedAt">Zeitpunkt des letzten Prüflaufs — <c>null</c> bis zum ersten Lauf.</param>
/// <param name="LastStatus">Ergebnis des letzten Laufs — <c>null</c> bis zum ersten Lauf.</param>
/// <param name="LastOfferedVersion">Bei <c>UpdateAvailable</c> die angebotene Ziel-Version.</param>
/// <param name="LastMessage">Menschenlesbare Zusammenfassung des letzten Laufs (Tooltip/Anzeige).</param>
/// <param name="NotifiedVersion">
/// Version, zu der zuletzt ein Update-Vermerk erzeugt wurde. <c>null</c> = noch keiner — der nächste
/// Lauf mit <c>UpdateAvailable</c> erzeugt einen und setzt das Feld.
/// </param>
public sealed record WatchlistEntry(
    string DeviceInstanceId,
    string DeviceName,
    DateTimeOffset AddedAt,
    DateTimeOffset? LastCheckedAt = null,
    DriverStatus? LastStatus = null,
    string? LastOfferedVersion = null,
    string? LastMessage = null,
    string? NotifiedVersion = null);

/// <summary>
/// Befund zu einem beobachteten Treiber eines Prüflaufs (<see cref="TreiberPilot.Core.Services.WatchlistService.Evaluate"/>).
/// </summary>
/// <param name="Entry">Der beobachtete Treiber.</param>
/// <param name="IsPresent">
/// <c>true</c>, wenn der Treiber im Scan vorkam. <c>false</c> = „Treiber entfernt" und gilt als nicht
/// gefunden. Dann ist <see cref="IsNewUpdate"/> immer <c>false</c>.
/// </param>
/// <param name="IsNewUpdate">
/// <c>true</c> = Update verfügbar UND der Nutzer noch nicht zu dieser Version benachrichtigt
/// (<c>UpdateAvailable</c> mit neuer Version).
/// </param>
public sealed record WatchlistFinding(WatchlistEntry Entry, bool IsPresent, bool IsNewUpdate);

/// <summary>
/// Auswertung eines kompletten Watchlist-Prüflaufs.
/// </summary>
/// <param name="CheckedAt">Zeitstempel des Laufs (UTC).</param>
/// <param name="OnlineSearched">
/// <c>true</c> = es wurde online gesucht (Deep-Scan aktiv), für unbekannte Geräte.
/// </param>
/// <param name="Findings">Ein Befund je beobachtetem Treiber.</param>
/// <param name="Errors">
/// Schwere Fehler des Laufs (Treiber-Scan nicht verfügbar, Online-Suche nicht erreichbar). Der Lauf
/// gilt dennoch als erfolgt — der letzte bekannte Status bleibt erhalten.
/// </param>
public sealed record WatchlistCheckResult(
    DateTimeOffset CheckedAt,
    bool OnlineSearched,
    IReadOnlyList<WatchlistFinding> Findings,
    IReadOnlyList<string> Errors)
{
    /// <summary>Alle Funde, für die ein Update-Vermerk erzeugt werden soll.</summary>
    public IReadOnlyList<WatchlistFinding> NewUpdates =>
        Findings.Where(f => f.IsNewUpdate).ToList();
}
