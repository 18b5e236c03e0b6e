/*
 * Immutable records carry licensing and scheduled-maintenance results around the app; LicenseState
 * grants a Pro feature only when the status is active and the feature's key is in its set.
 */
using System;
using System.Collections.Generic;

namespace TreiberPilot.Core.Models;

public sealed record LicenseState(
    LicenseStatus Status,
    string Headline,
    string Detail,
    string? PlanName,
    string? LicenseType,
    DateTimeOffset? LicenseExpires,
    DateTimeOffset? LeaseExpires,
    DateTimeOffset? LastOnlineCheck,
    string? MaskedKey,
    IReadOnlySet<string> Features)
{
    /// <summary>
    /// The default state has status None and an empty feature set, so Has returns false for every
    /// feature.
    /// </summary>
    public static LicenseState Free { get; } = new(
        LicenseStatus.None,
        "Kostenlose Version",
        "Scan, Backup, Wiederherstellung, Rückgängig und Diagnose sind immer kostenlos. Pro schaltet Installation, Offline-Modus, Zeitplanung, Watchlist und PDF-Export frei.",
        null,
        null,
        null,
        null,
        null,
        null,
        new HashSet<string>());

    /// <summary>
    /// The ordinal comparison is case-sensitive, so "Trial" does not count, and a null LicenseType
    /// gives false.
    /// </summary>
    public bool IsTrial => string.Equals(LicenseType, "trial", StringComparison.Ordinal);

    public bool Has(ProFeature feature)
    {
        // A listed feature counts only while the status is Active.
        return Status == LicenseStatus.Active && Features.Contains(ProFeatures.Key(feature));
    }
}

public sealed record LicenseActionResult(bool Success, string Message);

public sealed record MaintenanceTaskState(
    bool IsSupported,
    bool IsRegistered,
    int? DaysInterval,
    string Message);

public sealed record MaintenanceRunResult(
    DateTimeOffset StartedAt,
    ScanResult Scan,
    WatchlistCheckResult? Watchlist,
    string? SkippedReason);

public sealed record MaintenanceNotification(
    string Title,
    string Text);
