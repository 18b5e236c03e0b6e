using System.Runtime.Versioning;
using System.Security;

namespace TreiberPilot.Sources;

/// <summary>
/// Abstraktion fuer den WU-Treibersucher. Als Interface,
/// damit der Fallback per Test ohne echte COM-Suche pruefbar wird.
/// </summary>
public interface IWindowsUpdateDriverSearcher
{
    /// <summary>
    /// Describes any policy limiting the update source, kept separate from the search.
    /// </summary>
    string? GetPolicyRestriction();
    IReadOnlyList<WindowsUpdateDriverInfo> SearchDrivers();
}
