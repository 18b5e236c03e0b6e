/*
 * Reports the installation service state, lists minidumps, and runs a chosen system tool with
 * optional text progress.
 */
using TreiberPilot.Core.Models;

namespace TreiberPilot.Core.Interfaces;

public interface ISystemToolsService
{
    Task<InstallationServiceState> GetServiceStateAsync(CancellationToken cancellationToken);

    Task<MinidumpListResult> ReadMinidumpsAsync(CancellationToken cancellationToken);

    /// <summary>
    /// The tool is one of the five SystemTool values, and repairConfirmed is a separate flag the
    /// caller sets on every call.
    /// </summary>
    Task<SystemToolResult> RunToolAsync(
        SystemTool tool,
        bool repairConfirmed,
        IProgress<string>? progress,
        CancellationToken cancellationToken);
}
