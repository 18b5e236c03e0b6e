namespace TreiberPilot.Core.Models;

/// <summary>Zwischenstand eines Scans: Text des aktuellen Schritts und erledigter Anteil.</summary>
public sealed record ScanProgress(string Step, double Fraction);
