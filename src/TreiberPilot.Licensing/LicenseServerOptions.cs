namespace TreiberPilot.Licensing;

/// <summary>
/// Einstellung für den Lizenzserver. Ein Lauf ohne Windows richtet sie mit
/// <c>services.Configure&lt;LicenseServerOptions&gt;(o =&gt; o.Address = …)</c> auf diesen Rechner.
/// </summary>
public sealed class LicenseServerOptions
{
    /// <summary>
    /// Base address; the call paths (activation, license/refresh, activation/deactivate) are
    /// resolved below it. Must be https, or http on a loopback address.
    /// </summary>
    public Uri Address { get; set; } = new("https://aktivierung.example/");
}
