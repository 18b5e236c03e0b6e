namespace TreiberPilot.UI.Services;

/// <summary>
/// Startgröße des Hauptfensters aus der tatsächlichen Arbeitsfläche seines Monitors.
/// Reine Berechnung, keine UI-Abhängigkeit – damit prüfbar.
/// </summary>
public static class WindowSizing
{
    /// <summary>Wunschgröße. Bei genug Platz verwendet das Fenster genau diesen Wert.</summary>
    public const double PreferredWidth = 1280;
    public const double PreferredHeight = 820;

    /// <summary>Unter diesen Wert schrumpft die Startgröße nicht – außer die Arbeitsfläche ist kleiner.</summary>
    public const double MinimumWidth = 960;
    public const double MinimumHeight = 620;

    /// <summary>Höchster Anteil der Arbeitsfläche, den das Fenster beim Start einnimmt.</summary>
    public const double MaxShareOfWorkArea = 0.85;

    /// <summary>Unter dieser Höhe gilt die kompakte Seitenleiste.</summary>
    public const double CompactSidebarBelowHeight = 800;

    /// <summary>Ob die kompakte Seitenleiste gelten soll: bei einer Fensterhöhe unter dem Schwellenwert.</summary>
    public static bool UseCompactSidebar(double windowHeight)
        => windowHeight < CompactSidebarBelowHeight;

    /// <summary>
    /// Startgröße aus der Arbeitsfläche: die Wunschgröße, höchstens ihr Anteil an der Arbeitsfläche,
    /// nicht unter der Mindestgröße. Das Ergebnis liegt stets innerhalb der Arbeitsfläche.
    /// </summary>
    /// <returns>Breite, Höhe, Mindestbreite, Mindesthöhe.</returns>
    public static (double Width, double Height, double MinWidth, double MinHeight) StartSize(double workWidth, double workHeight)
    {
        // Die Mindestmaße dürfen nie größer sein als die Arbeitsfläche – sonst würde das Fenster darüber hinausschießen.
        var minWidth = Math.Min(MinimumWidth, workWidth);
        // Example: on a 1366 × 728 work area, 85 % gives floor(1161.1) = 1161 wide and
        // floor(618.8) = 618 high. The height is raised to the 620 minimum.
        var minHeight = Math.Min(MinimumHeight, workHeight);

        // On 1920 × 1040, 85 % is 1632 × 884, so the preferred 1280 × 820 applies. On 800 × 600
        // the minimums shrink to 800 × 600 and the window fills the area.
        var width = Math.Max(minWidth, Math.Min(PreferredWidth, Math.Floor(workWidth * MaxShareOfWorkArea)));
        var height = Math.Max(minHeight, Math.Min(PreferredHeight, Math.Floor(workHeight * MaxShareOfWorkArea)));

        return (width, height, minWidth, minHeight);
    }
}
