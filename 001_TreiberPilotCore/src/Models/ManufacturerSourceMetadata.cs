namespace TreiberPilot.Core.Models;

/// <summary>
/// Nur Metadaten von Herstellerquellen (Abschnitt 3.2 / 12.7): Supportseite und Lookup-Flag.
/// Absichtlich keine Rechner-/Geraetedaten, die ueber das Erforderliche hinausgehen.
/// </summary>
public sealed record ManufacturerSourceMetadata(
    string Manufacturer,
    Uri? SupportUri,
    bool HasAutomaticLookup,
    string? Note);
