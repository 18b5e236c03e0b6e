namespace TreiberPilot.Core.Models;

using TreiberPilot.Core.Enums;

/// <summary>
/// Vorbereitungsergebnis: lokales Problem plus Status aller Treiberquellen.
/// </summary>
public sealed record MatchingPreparation(
    string LocalProblem,
    IReadOnlyList<DriverSourceStatus> Sources,
    bool OnlineSearchEnabled)
{
    /// <summary>Wurde eine Quelle tatsaechlich abgefragt?</summary>
    public bool OnlineSearched =>
        Sources.Any(s => s.State == DriverSourceState.Searched);
}
