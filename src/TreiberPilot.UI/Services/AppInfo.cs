using System.Reflection;
using TreiberPilot.Core.Interfaces;

namespace TreiberPilot.UI.Services;

/// <summary>
/// Versionsangabe für Ansprache und Infodialog. Die Version ist die der geladenen Anwendung.
/// </summary>
public sealed class AppInfo : IAppInfo
{
    public AppInfo()
    {
        var assembly = typeof(AppInfo).Assembly;

        Version = assembly.GetName().Version?.ToString(3) ?? "0.0.0";

        var informational = assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion ?? Version;

        // Eine aus der Quellstand-ID (Commit-Hash) angehängte "+…"-Erweiterung nicht mit anzeigen.
        var plusIndex = informational.IndexOf('+', StringComparison.Ordinal);
        // Everything from the first '+' is dropped, so "1.4.2+abc" becomes "1.4.2". A '+' at
        // position 0 leaves the string unchanged.
        InformationalVersion = plusIndex > 0 ? informational[..plusIndex] : informational;
    }

    public string Version { get; }

    public string InformationalVersion { get; }

    public bool IsDevelopmentBuild => true;
}
