using TreiberPilot.Core.Models;

namespace TreiberPilot.Service.Ipc;

/// <summary>Prüft die Lizenz, bevor eine Installation ausgeführt wird.</summary>
public interface ILicenseGate
{
    /// <summary>
    /// Decides from the given LicenseLease alone and returns its answer as a string.
    /// </summary>
    string? CheckInstall(LicenseLease? lease);
}
