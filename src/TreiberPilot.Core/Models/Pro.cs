/*
 * Defines the Pro features and maps each one to a fixed payload key and a German display label.
 * LockedMessage builds its text from Label. Both switches throw ArgumentOutOfRangeException for
 * any value they do not list, so a new enum member needs an entry in each.
 */
namespace TreiberPilot.Core.Models;

/// <summary>Die Pro-Funktionen, deren Freischaltung die App prüft.</summary>
public enum ProFeature
{
    /// <summary>
    /// The members take implicit values 0 to 4, so inserting one in the middle shifts the numbers
    /// of the members after it.
    /// </summary>
    DriverInstall,
    OfflineMode,
    ScheduledMaintenance,
    Watchlist,
    ExportPdf
}

public static class ProFeatures
{
    /// <summary>Öffentliche Produktseite des Lizenzshops, an die der Testzugang verlinkt.</summary>
    public const string ProductPageUrl = "https://store.example/products/treiberpilot";

    /// <summary>Preisübersicht des Lizenzshops.</summary>
    public const string PricingUrl = "https://store.example/pricing";

    /// <summary>
    /// Enum.GetValues returns members in ascending value order, so All runs from DriverInstall to
    /// ExportPdf.
    /// </summary>
    public static IReadOnlyList<ProFeature> All { get; } = Enum.GetValues<ProFeature>();

    /// <summary>Stabiler Schlüssel, wie die Funktion im Lease-Payload geführt wird.</summary>
    public static string Key(ProFeature feature) => feature switch
    {
        ProFeature.DriverInstall => "driver_install",
        ProFeature.OfflineMode => "offline_mode",
        ProFeature.ScheduledMaintenance => "scheduled_maintenance",
        ProFeature.Watchlist => "watchlist",
        ProFeature.ExportPdf => "export_pdf",
        _ => throw new ArgumentOutOfRangeException(nameof(feature)),
    };

    /// <summary>
    /// Returns the German name shown to users. An out-of-range value such as (ProFeature)9 throws.
    /// </summary>
    public static string Label(ProFeature feature) => feature switch
    {
        ProFeature.DriverInstall => "Treiber direkt installieren",
        ProFeature.OfflineMode => "Offline-Modus",
        ProFeature.ScheduledMaintenance => "Zeitplanung",
        ProFeature.Watchlist => "Watchlist",
        ProFeature.ExportPdf => "PDF-Export",
        _ => throw new ArgumentOutOfRangeException(nameof(feature)),
    };

    /// <summary>Hinweis, der auf einem gesperrten Schalter/Menüeintrag erscheint.</summary>
    public static string LockedMessage(ProFeature feature) =>
        $"{Label(feature)} ist eine Pro-Funktion. Aktiviere auf der Seite „Lizenz“ deinen Lizenzschlüssel oder teste TreiberPilot Pro 14 Tage kostenlos.";
}

/// <summary>Signierter Lease-Blob.</summary>
public sealed record LicenseLease(string Format, string Alg, string Kid, string Payload, string Signature, string? ExpiresAt = null);
