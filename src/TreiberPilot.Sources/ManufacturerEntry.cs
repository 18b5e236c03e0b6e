namespace TreiberPilot.Sources;

/// <summary>
/// Ein fest hinterlegter Hersteller mit seiner Supportadresse.
/// </summary>
/// <param name="Name">Der Herstellername so, wie der Anwender ihn erkennt.</param>
/// <param name="SupportUri">Die Supportseite des Herstellers.</param>
/// <param name="VendorIds">PCI-Herstellerkennungen (VEN_xxxx), unter denen der Hersteller
/// auftritt.</param>
/// <param name="SystemNames">Namensbestandteile der Systemtypen – für Geräte, die sich
/// nicht über VEN_ zuordnen lassen.</param>
/// <param name="HasAutomaticLookup">Ob für den Hersteller eine selbsttätige Suche besteht.</param>
public sealed record ManufacturerEntry(
    string Name,
    Uri SupportUri,
    IReadOnlyList<string> VendorIds,
    IReadOnlyList<string> SystemNames,
    bool HasAutomaticLookup = false);
