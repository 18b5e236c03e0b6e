using TreiberPilot.Core.Enums;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.Core.Models;

namespace TreiberPilot.DriverEngine;

/// <summary>
/// Builds the checkable update list: one entry per finding that has a newer, compatible
/// driver whose signature is known – either a named signer or a signed status.
/// </summary>
public static class DriverRecommendationService
{
    /// <summary>
    /// Turns the current findings into recommendations.
    /// </summary>
    public static IReadOnlyList<DriverRecommendation> Create(IEnumerable<ScanFinding> findings)
    {
        ArgumentNullException.ThrowIfNull(findings);

        var result = new List<DriverRecommendation>();
        foreach (var finding in findings)
        {
            var candidate = finding.Candidate;
            // A named signer is enough even when the status is not Signed; a missing candidate, an
            // incompatible one or an unknown signature produces no entry.
            if (candidate is null
                || !candidate.IsCompatible
                || !IsSignatureKnown(candidate))
            {
                continue;
            }

            // Any other status yields no reason, and the finding is left off the list.
            var reason = finding.Status switch
            {
                DriverStatus.UpdateAvailable
                    => $"Neuere Version desselben Treibers: {DriverStatusResolver.VersionText(candidate)} statt {finding.InstalledDriver?.Version} ({candidate.Source}).",
                DriverStatus.Missing
                    => $"Für das Gerät ist kein Treiber installiert; ein passender Treiber ist verfügbar ({DriverStatusResolver.VersionText(candidate)}, {candidate.Source}).",
                DriverStatus.Error
                    => $"Windows meldet einen Fehler; eine neuere Version desselben Treibers ist verfügbar ({DriverStatusResolver.VersionText(candidate)}, {candidate.Source}).",
                _ => null,
            };

            if (reason is not null)
            {
                result.Add(new DriverRecommendation(finding.Device, candidate, reason));
            }
        }

        return result;
    }

    /// <summary>
    /// A candidate is fit to recommend when its signer is named or it is reported as signed.
    /// </summary>
    private static bool IsSignatureKnown(DriverCandidate candidate) =>
        candidate.SignerName is not null
        || candidate.SignatureStatus == SignatureStatus.Signed;
}
