namespace TreiberPilot.Core.Models;

/// <summary>
/// Eine Momentaufnahme von Identität und Umgebung des Geräts, gelesen von
/// <see cref="TreiberPilot.Core.Interfaces.ISystemInformationService"/>. Alle Felder sind best-effort: ist
/// der Wert bei der Ausführung nicht ermittelbar (fehlende OS-API auf der Fremdplattform oder
/// fehlschlagende Abfrage), bleiben sie leer / <c>null</c> / 0 / <c>false</c> — der Anbieter wirft nie.
/// </summary>
public sealed record SystemInformation
{
    /// <summary>Gerätename.</summary>
    public string ComputerName { get; init; } = "";

    /// <summary>Anzeigename der Windows-Edition (z. B. „Windows 11 Pro").</summary>
    public string? WindowsEdition { get; init; }

    /// <summary>Anzeige-Version (z. B. „23H2").</summary>
    public string? WindowsDisplayVersion { get; init; }

    /// <summary>Versions-Kennung (z. B. „10.0.22621.2215").</summary>
    public string? WindowsBuild { get; init; }

    /// <summary>Prozessor-Bezeichnung.</summary>
    public string? ProcessorName { get; init; }

    /// <summary>Anzahl logischer Prozessoren (0 = nicht ermittelt).</summary>
    public int LogicalProcessorCount { get; init; }

    /// <summary>Gesamter physischer Arbeitsspeicher in Bytes.</summary>
    public ulong? TotalPhysicalMemoryBytes { get; init; }

    /// <summary>64-Bit-Betriebssystem?</summary>
    public bool Is64BitOperatingSystem { get; init; }

    /// <summary>Hersteller des Systems (z. B. „Dell Inc.").</summary>
    public string? SystemManufacturer { get; init; }

    /// <summary>Modell des Systems (z. B. „OptiPlex 7080").</summary>
    public string? SystemModel { get; init; }
}
