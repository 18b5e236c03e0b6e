using TreiberPilot.Core.Enums;

namespace TreiberPilot.Core.Models;

/// <summary>
/// App-Einstellungen des Nutzers.
/// </summary>
public sealed record AppSettings
{
    /// <summary>Rhythmus der automatischen Prüfung im Hintergrund.</summary>
    public ScanSchedule ScanSchedule { get; init; } = ScanSchedule.Weekly;

    /// <summary>Rhythmus der Watchlist-Prüfung im Hintergrund.</summary>
    public ScanSchedule WatchlistInterval { get; init; } = ScanSchedule.Weekly;

    /// <summary>Desktop-Benachrichtigungen ein- oder ausschalten.</summary>
    public bool NotificationsEnabled { get; init; } = true;

    /// <summary>Vor einer Installation eine Sicherung anlegen.</summary>
    public bool BackupBeforeInstall { get; init; } = true;

    /// <summary>Eigener Sicherungsordner — leer für den Standardordner.</summary>
    public string? CustomBackupDirectory { get; init; } = "";

    /// <summary>Online-Suche nach Treibern erlauben.</summary>
    public bool AllowOnlineDriverSearch { get; init; } = true;

    /// <summary>Nach Updates der App selbst suchen.</summary>
    public bool CheckForSoftwareUpdates { get; init; } = true;

    /// <summary>Ausführliches Protokoll schreiben.</summary>
    public bool DetailedLogging { get; init; }

    /// <summary>Einstellungen mit Standardwerten.</summary>
    public static AppSettings Default { get; } = new AppSettings();
}
