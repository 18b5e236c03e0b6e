using TreiberPilot.Core.Models;

namespace TreiberPilot.Ipc;

/// <summary>
/// Service-control primitive: queries and starts the background service and resolves its
/// running instance.
/// </summary>
public interface IServiceControl
{
    /// <summary>
    /// Queries the service state.
    /// </summary>
    InstallationServiceState Query();

    /// <summary>
    /// Requests a start of the service. Returns <c>false</c> when the start request failed.
    /// </summary>
    bool Start();

    /// <summary>
    /// Resolves the currently running service instance, or <c>null</c> when none can be read.
    /// </summary>
    ServiceInstance? RunningInstance();
}

/// <summary>The running service process, by which the app recognises the pipe server as the service.</summary>
public sealed record ServiceInstance(int ProcessId);
