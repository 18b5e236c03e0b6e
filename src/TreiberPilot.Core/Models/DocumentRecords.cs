using TreiberPilot.Core.Enums;

namespace TreiberPilot.Core.Models;

/// <summary>Einfache Momentaufnahme eines Geräts zum Vorher/Nachher-Vergleich im PDF-Bericht.</summary>
public sealed record DeviceSnapshotState(string InstanceId, string DeviceName, DeviceStatus Status, int? ErrorCode, string? DriverVersion, string? InfName);

/// <summary>Ein Ereignis in der Geräte-Vergangenheit (geändert, Problem behoben, Problem aufgetreten).</summary>
public sealed record DeviceHistoryEntry(DateTimeOffset Date, DeviceHistoryEventType Type, string DeviceInstanceId, string DeviceName, string Description);

/// <summary>Ein einzelner Ereignis-Eintrag im Verlauf.</summary>
public sealed record HistoryEntry(DateTimeOffset Date, HistoryCategory Category, string Title, string Detail, string Source, bool IsProblem = false, string? DeviceInstanceId = null);

/// <summary>Eintrag im Berichte-Archiv.</summary>
public sealed record ReportRecord(string ReportType, string Path, DateTimeOffset CreatedAt);
