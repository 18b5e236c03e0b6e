using TreiberPilot.Core.Enums;
using TreiberPilot.Core.Models;

namespace TreiberPilot.DriverEngine;

/// <summary>
/// Ordnet passende Treiberpakete nach Eignung.
/// </summary>
public static class DriverCandidateRanker
{
    /// <summary>
    /// Sortiert die Kandidaten. Sortierung:
    /// <list type="number">
    ///   <item><description>Kompatibilität: geprüft vor unvollständigen Angaben vor ungeprüft;
    ///     als ungeeignet erkannte Treiber stehen am Ende.</description></item>
    ///   <item><description>WSUS-Rang aufsteigend; ohne Rang zuletzt.</description></item>
    ///   <item><description>Exakter Treffer vor generischem Kompatibilitätstreffer.</description></item>
    ///   <item><description>Treiberversion absteigend.</description></item>
    ///   <item><description>Neueres Treiberdatum zuerst; ohne Datum zuletzt.</description></item>
    /// </list>
    /// </summary>
    public static IReadOnlyList<DriverCandidate> Rank(IEnumerable<DriverCandidate> candidates)
    {
        ArgumentNullException.ThrowIfNull(candidates);

        // OrderBy is stable, so candidates equal on every key keep their input order.
        return candidates
            .OrderBy(c => CompatibilityOrder(c.Compatibility))
            .ThenBy(c => c.WindowsRank ?? int.MaxValue)
            .ThenByDescending(c => c.MatchLevel)
            .ThenByDescending(c => c.Version, VersionOrder.Instance)
            .ThenByDescending(c => c.DriverDate ?? DateTimeOffset.MinValue)
            .ToList();
    }

    /// <summary>
    /// Incompatible and any other status map to 3 and end up last.
    /// </summary>
    private static int CompatibilityOrder(CompatibilityStatus status) => status switch
    {
        CompatibilityStatus.Compatible => 0,
        CompatibilityStatus.Unverified => 1,
        CompatibilityStatus.NotAssessed => 2,
        _ => 3
    };

    /// <summary>
    /// Ordnet Treiberversionen numerisch; nicht lesbare Versionen gelten als kleiner.
    /// </summary>
    private sealed class VersionOrder : IComparer<string?>
    {
        public static readonly VersionOrder Instance = new();

        public int Compare(string? x, string? y)
        {
            bool xParsed = DriverVersionComparer.TryParse(x, out _);
            bool yParsed = DriverVersionComparer.TryParse(y, out _);
            // If only one side parses, the parsed one counts as greater and sorts first under
            // descending order. Two unparsable versions compare as equal.
            if (!xParsed || !yParsed)
            {
                return xParsed.CompareTo(yParsed); // unparsbare Version kommt ans Ende
            }

            // A null result from the comparer is treated as equal.
            return DriverVersionComparer.Compare(x, y) ?? 0;
        }
    }
}
