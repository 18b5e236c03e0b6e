using TreiberPilot.Core.Enums;
using TreiberPilot.Core.Models;

namespace TreiberPilot.DriverEngine;

/// <summary>
/// Prüft, ob ein Treiberpaket zu einem vorhandenen Gerät passt.
/// </summary>
public static class DriverCompatibilityAnalyzer
{
    /// <summary>
    /// Architekturen, die auf diesem PC laufen: Windows 11 ist ausschließlich 64 Bit.
    /// </summary>
    private static readonly string[] X64Names = ["x64", "amd64", "x86_64", "x86-64"];

    /// <summary>
    /// Windows-Versionen, für die ein Treiberpaket gedacht sein kann.
    /// </summary>
    private static readonly string[] SupportedSystems =
    [
        "windows 11",
        "windows 10",
        // Reine Versionszahl: Windows 10 und Windows 11 haben beide 10.0.
        "10.0"
    ];

    /// <summary>Bewertet einen gefundenen Treiber für ein Gerät.</summary>
    public static DriverCandidate Assess(HardwareDevice device, DriverCandidate candidate)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(candidate);

        // The match level is set before any check, so incompatible results still carry it.
        var matchLevel = MatchLevel(device, candidate.HardwareId);
        var assessed = candidate with { MatchLevel = matchLevel };

        // Architektur zuerst: ein x86-Treiber auf einem x64-System muss auffallen, und
        // das gilt auch, wenn Windows die Datei schon zugeordnet hat.
        if (candidate.Architecture is { } architecture
            && !X64Names.Contains(architecture.Trim(), StringComparer.OrdinalIgnoreCase))
        {
            return assessed with
            {
                Compatibility = CompatibilityStatus.Incompatible,
                CompatibilityReason = $"Der Treiber ist für die Architektur {architecture} bestimmt; dieser PC verwendet x64."
            };
        }

        // Dann das Betriebssystem; bei einem Treiber für Windows 7 steht dort etwa "6.1".
        if (candidate.OperatingSystem is { } operatingSystem
            && !SupportedSystems.Any(
                s => operatingSystem.Contains(s, StringComparison.OrdinalIgnoreCase)))
        {
            return assessed with
            {
                Compatibility = CompatibilityStatus.Incompatible,
                CompatibilityReason = $"Der Treiber ist für {operatingSystem} bestimmt, nicht für Windows 11."
            };
        }

        // Ohne ID-Übereinstimmung ist der Treiber nur brauchbar, wenn Windows ihn als
        // passend gemeldet hat.
        if (matchLevel == IdMatchLevel.None && !candidate.IsMatchedByWindows)
        {
            return assessed with
            {
                Compatibility = CompatibilityStatus.Incompatible,
                CompatibilityReason = string.IsNullOrWhiteSpace(candidate.HardwareId)
                    ? "Der Treiber nennt keine Hardware-ID; eine Zuordnung zu diesem Gerät ist nicht möglich."
                    : $"Die Hardware-ID des Treibers ({candidate.HardwareId}) passt nicht zu diesem Gerät."
            };
        }

        string matchReason = matchLevel switch
        {
            IdMatchLevel.CompatibleId => "passt über eine Compatible-ID (allgemeinerer Treiber)",
            IdMatchLevel.HardwareId => "Hardware-ID stimmt exakt überein",
            _ => "von Windows als passend für dieses Gerät gemeldet"
        };

        // A Windows match counts as Compatible even when OS or architecture is missing.
        if (candidate.IsMatchedByWindows)
        {
            return assessed with
            {
                Compatibility = CompatibilityStatus.Compatible,
                CompatibilityReason = $"{Capitalize(matchReason)}; Windows hat Betriebssystem und Architektur bereits geprüft."
            };
        }

        // Only reached without a Windows match. An ID match with missing OS or architecture data
        // ranks second.
        if (candidate.OperatingSystem is null || candidate.Architecture is null)
        {
            return assessed with
            {
                Compatibility = CompatibilityStatus.Unverified,
                CompatibilityReason = $"{Capitalize(matchReason)}, aber Angaben zu Betriebssystem oder Architektur fehlen."
            };
        }

        return assessed with
        {
            Compatibility = CompatibilityStatus.Compatible,
            CompatibilityReason = $"{Capitalize(matchReason)}; für {candidate.OperatingSystem} ({candidate.Architecture})."
        };
    }

    /// <summary>Bestimmt die Zuordnungsstufe zwischen Gerät und Treiberpaket.</summary>
    public static IdMatchLevel MatchLevel(HardwareDevice device, string? id)
    {
        ArgumentNullException.ThrowIfNull(device);
        if (string.IsNullOrWhiteSpace(id))
        {
            return IdMatchLevel.None;
        }

        // Only the candidate ID is trimmed; device IDs are compared as stored. An ID found in both
        // lists counts as HardwareId because this test runs first.
        string value = id.Trim();
        if (device.HardwareIds.Contains(value, StringComparer.OrdinalIgnoreCase))
        {
            return IdMatchLevel.HardwareId;
        }

        return device.CompatibleIds.Contains(value, StringComparer.OrdinalIgnoreCase)
            ? IdMatchLevel.CompatibleId
            : IdMatchLevel.None;
    }

    /// <summary>
    /// An empty text is returned unchanged. Invariant casing keeps the result independent of the
    /// current culture.
    /// </summary>
    private static string Capitalize(string text) =>
        text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];
}
