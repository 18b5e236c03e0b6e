namespace TreiberPilot.DriverEngine;

/// <summary>
/// Was bei einem Scan überhaupt abgefragt wurde. „Auf diesem PC liegt kein passender
/// Treiber" bedeutet ein anderes Ergebnis, wenn die Online-Quellen ausgeschaltet waren –
/// diese Unterscheidung gehört in die Statusbewertung, nicht in die Oberfläche.
/// </summary>
/// <param name="OnlineSearched">Sind Online-Quellen in diesem Scan befragt worden?</param>
/// <param name="OnlineEnabled">Sind sie in der Standardkonfiguration eingeschaltet?</param>
public sealed record ScanContext(bool OnlineSearched, bool OnlineEnabled)
{
    /// <summary>Nur lokale Quellen: Windows-Speicher, Windows-Katalog, Systembibliothek.</summary>
    public static ScanContext LocalOnly { get; } = new(false, false);

    /// <summary>Kurzer Hinweis, wenn nach passenden Treibern gefragt wurde, aber nur lokal.</summary>
    public string Hint => OnlineEnabled
        ? DriverStatusResolver.OnlineFailedHint
        : DriverStatusResolver.OnlineDisabledHint;
}
