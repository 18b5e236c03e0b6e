using TreiberPilot.Core.Models;

namespace TreiberPilot.UI.ViewModels;

/// <summary>
/// Texte zur Signaturangabe eines Treibers.
///
/// Sie benennen ausschliesslich, was Windows angibt. Die eigene Pruefung ersetzt
/// Windows nicht und wird vom Abschnitt „Eigene Signaturprüfung“ beschrieben.
/// </summary>
public static class DriverSignatureText
{
    /// <summary>Kurze Fassung: der Signaturgeber aus der Windows-Treiberdatenbank.</summary>
    public static string Short(InstalledDriver? driver)
        => driver?.SignerName ?? (driver?.IsInboxDriver == true ? "Windows-Bordtreiber"
            : driver is null ? "–" : "Nicht verfügbar");

    /// <summary>Lange, sprachlich neutrale Fassung für Details.</summary>
    public static string Long(InstalledDriver? driver)
        => driver?.SignerName is { } signer
            ? $"Signaturgeber laut Windows-Treiberspeicher: {signer}. Eigene Prüfung von Katalog und Zertifikatskette: siehe „Eigene Signaturprüfung“ unten."
            : driver?.IsInboxDriver == true
                ? "Mit Windows ausgelieferter Treiber; Windows prüft ihn selbst. Eigene Prüfung durch TreiberPilot: Noch nicht verfügbar."
                : driver is null ? "Kein Treiber installiert." : "Windows liefert für diesen Treiber keine Signaturangabe. Eigene Prüfung: siehe „Eigene Signaturprüfung“ unten.";
}
