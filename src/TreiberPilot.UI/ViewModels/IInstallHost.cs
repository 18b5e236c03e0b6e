using TreiberPilot.Core.Interfaces;
using TreiberPilot.Core.Models;

namespace TreiberPilot.UI.ViewModels;

/// <summary>Die Seite, auf der ein Fund installiert wird: sie stellt den Installationsweg und die Pro-Sperre.</summary>
public interface IInstallHost
{
    IDriverInstallationService? Installer { get; }

    string? ProLockReason { get; }

    void InstallationStarted();

    Task InstallationFinishedAsync(ScanFindingItemViewModel item, InstallationResult result);
}
