using TreiberPilot.Core.Models;
using TreiberPilot.Ipc;

namespace TreiberPilot.Service.Installation;

/// <summary>
/// Diagnostics run by the service: reading minidumps blocks, while running a tool reports progress
/// asynchronously.
/// </summary>
public interface IServiceDiagnostics
{
    /// <summary>Liest die Speicherabbilder - synchron.</summary>
    MinidumpListResult ReadMinidumps(CancellationToken cancellationToken);

    /// <summary>Führt eines der Befehlszeilen-Werkzeuge aus.</summary>
    Task<SystemToolResult> RunToolAsync(SystemToolRequest request, Func<string, Task> progress, CancellationToken cancellationToken);
}
