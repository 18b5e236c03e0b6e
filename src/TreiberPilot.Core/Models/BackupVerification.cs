using TreiberPilot.Core.Enums;

namespace TreiberPilot.Core.Models;

/// <summary>Ergebnis der Prüfung eines Backups: gegen das eigene Manifest oder eine Family-Referenz.</summary>
public sealed record BackupVerification(IReadOnlyList<PackageCheck> Checks)
{
    /// <summary>True, wenn mindestens eine Datei verglichen wurde und keine davon fehlschlug.</summary>
    public bool IsIntact => Checks.Any(c => c.State == PackageCheckState.Passed) && Checks.All(c => c.State != PackageCheckState.Failed);

    /// <summary>
    /// Null when no check failed, including an empty list, where IsIntact is false anyway.
    /// </summary>
    public PackageCheck? FirstFailure => Checks.FirstOrDefault(c => c.State == PackageCheckState.Failed);
}
