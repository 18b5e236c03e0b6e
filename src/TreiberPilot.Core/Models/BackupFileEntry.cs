namespace TreiberPilot.Core.Models;

/// <summary>Datei-Eintrag (relativer Pfad, Größe, SHA 256) in einem <see cref="BackupManifest"/>.</summary>
public sealed record BackupFileEntry(
    string Path,
    long Size,
    string Sha256);
