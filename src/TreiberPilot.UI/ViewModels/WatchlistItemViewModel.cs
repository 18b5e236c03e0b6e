/*
 * Turns a stored watchlist entry into display text, reusing the shared scan-status labels and
 * kinds.
 */
using TreiberPilot.Core.Enums;
using TreiberPilot.Core.Models;

namespace TreiberPilot.UI.ViewModels;

public sealed record WatchlistItemViewModel(WatchlistEntry Entry)
{
    public string Name => Entry.DeviceName;

    /// <summary>
    /// Checked but without a stored status is shown as not connected.
    /// </summary>
    public string StatusText
        => Entry.LastCheckedAt.HasValue
            ? (Entry.LastStatus is { } s ? ScanStatusText.Label(s) : "Nicht angeschlossen")
            : "Noch nicht geprüft";

    public string ScanKind => Entry.LastStatus is { } s ? ScanStatusText.Kind(s) : "Neutral";

    /// <summary>
    /// Only an UpdateAvailable entry with an offered version gets "Angeboten: 2.0", plus " –
    /// message" when there is one.
    /// </summary>
    public string Detail
        => Entry.LastCheckedAt.HasValue
            ? (Entry.LastStatus == DriverStatus.UpdateAvailable && Entry.LastOfferedVersion is { } o
                ? "Angeboten: " + o + (Entry.LastMessage is null ? "" : " – " + Entry.LastMessage)
                : Entry.LastMessage ?? "")
            : "Wird bei der nächsten Prüfung bewertet.";
}
