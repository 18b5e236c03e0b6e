namespace TreiberPilot.Hardware;

/// <summary>
/// Native Daten eines Geräts – vollständig <em>vor</em> jeder Bewertung.
/// Felder, die Windows nicht liefert, bleiben <c>null</c>.
/// „Nicht geliefert" und „geliefert" sind strikt zu unterscheiden. Problemcode/Statusflags werden
/// bewusst roh durchgereicht, nicht geraten.
/// </summary>
public sealed record RawDeviceRecord
{
    /// <summary>Geräte-Instanzpfad; <c>null</c>, wenn er nicht gelesen werden konnte.</summary>
    public string? InstanceId { get; init; }

    /// <summary>Produktbezogener Anzeigename, falls der Hersteller einen mitgeliefert hat.</summary>
    public string? FriendlyName { get; init; }

    /// <summary>Gerätebeschreibung aus dem gebundenen Treiber.</summary>
    public string? Description { get; init; }

    /// <summary>Hersteller laut Treiberpaket (INF). Bei generischen Treibern oft nur „Standard …“-Einträge.</summary>
    public string? Manufacturer { get; init; }

    /// <summary>Hardware-IDs, exakt in Windows-Reihenfolge; <c>null</c>, wenn keine gelesen werden konnten.</summary>
    public IReadOnlyList<string>? HardwareIds { get; init; }

    /// <summary>Kompatible IDs, exakt in Windows-Reihenfolge; <c>null</c>, wenn keine gelesen werden konnten.</summary>
    public IReadOnlyList<string>? CompatibleIds { get; init; }

    /// <summary>Gerätekategorie (z. B. <c>Display</c>); fehlt sie, wird sie über die Klassen-GUID nachgeschlagen.</summary>
    public string? ClassName { get; init; }

    /// <summary>Gerätekategorie als GUID.</summary>
    public Guid? ClassGuid { get; init; }

    /// <summary>Dienstname des gebundenen Treibers.</summary>
    public string? Service { get; init; }

    /// <summary>Position/Steckplatz am Mainboard, falls vom Treiber oder Mainboard gemeldet.</summary>
    public string? LocationInfo { get; init; }

    /// <summary>Treiberversion so, wie der Hersteller sie in die INF schreibt.</summary>
    public string? DriverVersion { get; init; }

    /// <summary>Treiberdatum aus dem Paket.</summary>
    public DateTimeOffset? DriverDate { get; init; }

    /// <summary>
    /// Wann der gebundene Treiber installiert wurde (Windows-Geräteeigenschaft, nicht die Datei-
    /// Änderungszeit des Treiberpakets). Absolutzeit in UTC.
    /// </summary>
    public DateTimeOffset? InstallDate { get; init; }

    /// <summary>Anbietername aus dem Treiberpaket (INF). Bei generischen Treibern
    /// (z. B. „Microsoft (Standard)") oft nicht aussagekräftig.</summary>
    public string? DriverProvider { get; init; }

    /// <summary>INF-Datei, aus der der Treiber geladen wurde (z. B. <c>oem7.inf</c>).</summary>
    public string? InfName { get; init; }

    /// <summary>Ist das Gerät gerade vorhanden?</summary>
    public bool IsPresent { get; init; }

    /// <summary>
    /// Status-Bits des Geräts, gesetzt nur, wenn Windows sie lesen konnte (sonst <c>null</c>).
    /// Eine erfolgreiche Abfrage, die <em>keine</em> Bits meldet, ergibt <c>0</c>, nicht <c>null</c> –
    /// „nicht geliefert“ und „kein Bit gesetzt“ sind verschiedene Aussagen.
    /// </summary>
    public uint? StatusFlags { get; init; }

    /// <summary>Problemcode (<c>CM_PROB_*</c>, 0 = kein Problem); <c>0</c>, wenn Windows ihn nicht lesen konnte.</summary>
    public uint ProblemCode { get; init; }
}
