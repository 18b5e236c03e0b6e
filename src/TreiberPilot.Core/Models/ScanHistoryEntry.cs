/*
 * Condenses a ScanResult into a flat record for the scan history. From copies the start time,
 * duration and outcome, counts the findings per driver status and joins the error texts, so the
 * individual findings are not kept.
 */
using TreiberPilot.Core.Enums;

namespace TreiberPilot.Core.Models;

/// <summary>Zusammenfassung eines gespeicherten Scans, ohne die einzelnen Befunde.</summary>
public sealed record ScanHistoryEntry
{
    /// <summary>Kennung des Eintrags.</summary>
    public long Id { get; init; }

    public DateTimeOffset ScanDate { get; init; }

    /// <summary>
    /// Number of findings in the result, one per finding entry.
    /// </summary>
    public int DevicesScanned { get; init; }

    /// <summary>
    /// Number of recommendations, counted separately from the findings' statuses.
    /// </summary>
    public int UpdatesFound { get; init; }

    public int ErrorsFound { get; init; }

    public int CurrentFound { get; init; }

    public int MissingFound { get; init; }

    public int UnknownFound { get; init; }

    public int VerificationFound { get; init; }

    public int IncompatibleFound { get; init; }

    public TimeSpan Duration { get; init; }

    public OperationOutcome Outcome { get; init; }

    /// <summary>Die Fehlermeldungen des Scans, oder <see langword="null"/>, wenn es keine gab.</summary>
    public string? Message { get; init; }

    /// <summary>Ob bei diesem Scan online gesucht wurde.</summary>
    public bool OnlineSearched { get; init; }

    /// <summary>Erstellt die Zusammenfassung aus einem Scan-Ergebnis.</summary>
    public static ScanHistoryEntry From(ScanResult result)
    {
        // A null result throws ArgumentNullException here, before any field is read.
        ArgumentNullException.ThrowIfNull(result);

        // Id is not set here and stays 0. Message joins errors with single spaces, so errors "A"
        // and "B" become "A B". OnlineSearched is true only when some source reached the Searched
        // state.
        return new ScanHistoryEntry
        {
            ScanDate = result.StartedAt,
            DevicesScanned = result.Findings.Count,
            UpdatesFound = result.Recommendations.Count,
            ErrorsFound = result.Count(DriverStatus.Error),
            CurrentFound = result.Count(DriverStatus.Current),
            MissingFound = result.Count(DriverStatus.Missing),
            UnknownFound = result.Count(DriverStatus.Unknown),
            VerificationFound = result.Count(DriverStatus.VerificationRequired),
            IncompatibleFound = result.Count(DriverStatus.Incompatible),
            Duration = result.Duration,
            Outcome = result.Outcome,
            Message = result.Errors.Count == 0 ? null : string.Join(" ", result.Errors),
            OnlineSearched = result.OnlineSearched,
        };
    }
}
