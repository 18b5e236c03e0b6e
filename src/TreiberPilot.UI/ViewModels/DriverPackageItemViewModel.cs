using System.Linq;
using TreiberPilot.Core.Models;

namespace TreiberPilot.UI.ViewModels;

/// <summary>
/// Darstellung eines Treiberpakets im Treiberspeicher.
///
/// Provider, Class, Version, Datum und Signaturgeber sind Zeichenketten, die Windows
/// mitliefert; die Anzeige errechnet aus ihnen nichts Neues. Fehlende Werte werden
/// ausgelassen.
/// </summary>
public sealed record DriverPackageItemViewModel(DriverPackage Package, bool IsUnassigned)
{
    /// <summary>Erste Zeile: ursprünglicher und von Windows vergebener Paketname.</summary>
    public string Title
        => Package.OriginalName is { } original
            ? original + " (" + Package.PublishedName + ")"
            : Package.PublishedName;

    /// <summary>Zweite Zeile: Hersteller, Gerätegruppe und ob es eine Erweiterung ist.</summary>
    public string Subtitle
        => string.Join(" · ", new[] { Package.Provider, Package.ClassName, Package.IsExtension ? "Erweiterung" : null }
            .Where(s => s is not null));

    /// <summary>Dritte Zeile: Version und Datum laut Treiber.</summary>
    public string VersionText
        => string.Join(" · ", new[] { Package.Version, DeviceItemViewModel.FormatDate(Package.DriverDate) }
            .Where(s => s is not null));

    /// <summary>Signatur so, wie sie die Paketanfrage meldet.</summary>
    public string Signer => Package.SignerName ?? "Nicht verfügbar";

    /// <summary>Hinweis, wenn das Paket unter keiner bekannten Gerätezeile steht.</summary>
    public string AssignmentText => IsUnassigned ? "Keinem bekannten Gerät zugeordnet" : "";
}
