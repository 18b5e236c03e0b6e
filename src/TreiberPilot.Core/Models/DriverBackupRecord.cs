namespace TreiberPilot.Core.Models;

/// <summary>Ergebnis oder Fehlschlag einer explizit ausgelösten Treibersicherung — nie stillschweigend erfunden.</summary>
public sealed record DriverBackupRecord(
    string DeviceInstanceId,
    string DeviceName,
    string? BackupPath,
    string? PublishedInfName,
    string? Provider,
    string? DriverVersion,
    DateTimeOffset BackupDate,
    string BackupType,
    string? Sha256,
    string VerificationStatus,
    int FileCount,
    long Bytes,
    string? Message);
