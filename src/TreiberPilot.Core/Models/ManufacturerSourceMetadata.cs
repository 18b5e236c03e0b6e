namespace TreiberPilot.Core.Models;

/// <summary>
/// Nur Metadaten von Herstellerquellen: Supportseite und Lookup-Flag.
/// Absichtlich keine Rechner-/Geraetedaten, die ueber das Erforderliche hinausgehen.
/// </summary>
public sealed record ManufacturerSourceMetadata(
    string Manufacturer,
    Uri? SupportUri,
    bool HasAutomaticLookup,
    string? Note);
