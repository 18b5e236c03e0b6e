namespace TreiberPilot.Core.Models;

/// <summary>Ein angezeigter Backup-Ordner, zeitgleich aufgelöst zum Manifest.</summary>
public sealed record DriverBackupEntry(string Folder, DriverBackupManifest Manifest);
