/*
 * Client end of the named pipe to the installation service. Each public operation builds an
 * IpcRequest with the current protocol version and sends it through SendAsync, then turns the
 * final answer into its result type. When the expected payload is missing, a Failed result
 * carrying the answer's error or NotRunningMessage is built instead. SendAsync connects within
 * five seconds and, on Windows, confirms that the pipe server is the service's process. It then
 * writes the request and forwards Progress stages until another answer kind arrives. Failures
 * become Error answers rather than exceptions, unless the caller's own token was cancelled.
 */
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TreiberPilot.Core.Enums;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.Core.Models;

namespace TreiberPilot.Ipc;

/// <summary>
/// Die Seite der App an der Pipe zum TreiberPilot-Dienst: Installationen, Wiederherstellungen und
/// Systemprüfungen laufen im Dienst, die App schickt nur die Anfrage und liest die Antworten.
/// </summary>
public sealed class PipeDriverInstallationClient : IDriverInstallationService, ISystemToolsService
{
    /// <summary>
    /// Fallback text used when the pipe is unreachable, when the server fails the identity check,
    /// or when an answer has neither payload nor error.
    /// </summary>
    public const string NotRunningMessage =
        "Der TreiberPilot-Dienst antwortet nicht. Starte den PC neu oder installiere TreiberPilot erneut.";

    /// <summary>
    /// Only connecting is time-limited; once connected, reads wait as long as the caller's token
    /// allows.
    /// </summary>
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(5);

    private readonly IServiceControl _control;
    private readonly ILogger<PipeDriverInstallationClient> _logger;
    /// <summary>
    /// Optional; without a licence service, install requests carry a null License.
    /// </summary>
    private readonly ILicenseService? _license;

    public PipeDriverInstallationClient(IServiceControl control, ILogger<PipeDriverInstallationClient> logger, ILicenseService? license = null)
    {
        _control = control;
        _logger = logger;
        _license = license;
    }

    public async Task<InstallationServiceState> GetServiceStateAsync(CancellationToken cancellationToken)
    {
        // The service-control query works without the pipe. NotInstalled and Stopped are returned
        // as they are, and every other state is confirmed by a Ping.
        var state = _control.Query();
        if (state is InstallationServiceState.NotInstalled or InstallationServiceState.Stopped)
        {
            return state;
        }

        // Only a service that answers on the pipe counts as running.
        var answer = await SendAsync(new IpcRequest(PipeProtocol.CurrentVersion, IpcActions.Ping), null, cancellationToken).ConfigureAwait(false);
        // Any answer other than Status, including the Error that SendAsync produces on failure,
        // maps to Stopped.
        return answer.Kind == IpcResponseTypes.Status ? InstallationServiceState.Running : InstallationServiceState.Stopped;
    }

    public Task<InstallationResult> InstallAsync(InstallationRequest request, IProgress<string>? progress, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var candidate = request.Candidate;
        var lease = _license?.CurrentLease;
        // The `!` asserts that WindowsUpdateId is set whenever InstallsViaWindowsUpdate is true.
        // Absent Title, VendorVersion and download address are sent as empty strings, not null.
        var ipc = candidate.InstallsViaWindowsUpdate
            ? new IpcRequest(PipeProtocol.CurrentVersion, IpcActions.InstallWindowsUpdateDriver,
                WindowsUpdate: new InstallWindowsUpdateRequest(candidate.WindowsUpdateId!, request.DeviceInstanceId, request.DeviceName,
                    candidate.HardwareId, candidate.Version, candidate.Title ?? ""), License: lease)
            : new IpcRequest(PipeProtocol.CurrentVersion, IpcActions.InstallVerifiedPackage,
                new InstallPackageRequest(request.PackagePath, request.DeviceInstanceId, request.DeviceName, candidate.Source,
                    candidate.Manufacturer, candidate.Version, candidate.VendorVersion ?? "", candidate.HardwareId,
                    candidate.DownloadUri?.AbsoluteUri ?? ""), License: lease);
        return InstallCoreAsync(ipc, progress, cancellationToken);
    }

    public Task<InstallationResult> RestoreBackupAsync(DriverRestoreRequest request, IProgress<string>? progress, CancellationToken cancellationToken) =>
        InstallCoreAsync(new IpcRequest(PipeProtocol.CurrentVersion, IpcActions.RestoreDriverBackup,
            Restore: new RestoreBackupRequest(request.BackupFolder, request.DeviceInstanceId, request.DeviceName)), progress, cancellationToken);

    public Task<InstallationResult> RevertInstallationAsync(InstallationRevertRequest request, IProgress<string>? progress, CancellationToken cancellationToken) =>
        InstallCoreAsync(new IpcRequest(PipeProtocol.CurrentVersion, IpcActions.RevertInstallation,
            Revert: new RevertInstallationRequest(request.DeviceInstanceId, request.DeviceName, request.InstalledVersion, request.BackupPath)),
            progress, cancellationToken);

    public async Task<MinidumpListResult> ReadMinidumpsAsync(CancellationToken cancellationToken)
    {
        var answer = await SendAsync(new IpcRequest(PipeProtocol.CurrentVersion, IpcActions.ReadMinidumps), null, cancellationToken).ConfigureAwait(false);
        // A missing MinidumpResult, for example after an Error answer, becomes an unsuccessful
        // empty list carrying the error text.
        return answer.MinidumpResult ?? new MinidumpListResult(false, [], answer.Error ?? NotRunningMessage);
    }

    public async Task<SystemToolResult> RunToolAsync(SystemTool tool, bool repairConfirmed, IProgress<string>? progress, CancellationToken cancellationToken)
    {
        var answer = await SendAsync(new IpcRequest(PipeProtocol.CurrentVersion, IpcActions.RunSystemTool, Tool: new SystemToolRequest(tool, repairConfirmed)),
            progress, cancellationToken).ConfigureAwait(false);
        // Same fallback pattern: a Failed verdict with empty collections and zero duration.
        return answer.ToolResult ?? new SystemToolResult(tool, SystemToolVerdict.Failed, null, answer.Error ?? NotRunningMessage, [], "", TimeSpan.Zero);
    }

    private async Task<InstallationResult> InstallCoreAsync(IpcRequest request, IProgress<string>? progress, CancellationToken cancellationToken)
    {
        var answer = await SendAsync(request, progress, cancellationToken).ConfigureAwait(false);
        // Shared by install, restore and revert, so all three fail the same way when the service
        // is unreachable.
        return answer.InstallResult ?? new InstallationResult(OperationOutcome.Failed, null, RestartRequirement.Unknown,
            DeviceStatus.Unknown, "", answer.Error ?? NotRunningMessage);
    }

    /// <summary>
    /// Sends one request and reads the answers, reporting each progress message, until the final
    /// one. A service that cannot be reached or breaks off gives an Error answer, not an exception.
    /// </summary>
    private async Task<IpcResponse> SendAsync(IpcRequest request, IProgress<string>? progress, CancellationToken cancellationToken)
    {
        try
        {
            // "." means the local machine, and asynchronous mode lets ConnectAsync and reads
            // observe cancellation. `await using` closes the pipe on every return path.
            await using var pipe = new NamedPipeClientStream(".", PipeProtocol.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            // The linked source stops the connect on either the timeout or the caller's
            // cancellation. It is disposed right after connecting, so its timer cannot cancel
            // later reads.
            using (var connect = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                connect.CancelAfter(ConnectTimeout);
                await pipe.ConnectAsync(connect.Token).ConfigureAwait(false);
            }

            // The identity check runs only on Windows, where the kernel32 call exists.
            if (OperatingSystem.IsWindows() && !IsService(pipe))
            {
                _logger.LogWarning("Die Pipe {Pipe} gehört nicht zum TreiberPilot-Dienst.", PipeProtocol.PipeName);
                return new IpcResponse(IpcResponseTypes.Error, Error: NotRunningMessage);
            }

            // The request is written only after the identity check passes, so no request data
            // reaches a different server process.
            await PipeProtocol.WriteAsync(pipe, request, cancellationToken).ConfigureAwait(false);
            while (true)
            {
                // A null read means the stream ended. EndOfStreamException derives from
                // IOException, so the catch below turns it into an Error answer.
                var answer = await PipeProtocol.ReadAsync<IpcResponse>(pipe, cancellationToken).ConfigureAwait(false)
                             ?? throw new EndOfStreamException("Der Dienst hat die Verbindung beendet.");
                if (answer.Kind != IpcResponseTypes.Progress)
                {
                    return answer;
                }

                // A Progress answer without Stage reports an empty string; the loop ends only with
                // a non-Progress answer or an exception.
                progress?.Report(answer.Stage ?? "");
            }
        }
        catch (Exception exception) when (exception is IOException or JsonException or TimeoutException or UnauthorizedAccessException
                                              || exception is OperationCanceledException && !cancellationToken.IsCancellationRequested)
        {
            // The filter treats an OperationCanceledException from the connect timeout as
            // unreachable, since the caller's token is not cancelled then. If the caller
            // cancelled, the exception propagates.
            _logger.LogWarning(exception, "Dienst nicht erreichbar ({Action}).", request.Action);
            return new IpcResponse(IpcResponseTypes.Error, Error: NotRunningMessage);
        }
    }

    /// <summary>The pipe server must be the process the service control manager runs as the service.</summary>
    private bool IsService(NamedPipeClientStream pipe) =>
        _control.RunningInstance() is { } service
        && GetNamedPipeServerProcessId(pipe.SafePipeHandle, out var serverProcess)
        && serverProcess == service.ProcessId;

    /// <summary>
    /// Returns true and sets the process id of the pipe's server end on success; MarshalAs(Bool)
    /// maps the 4-byte Win32 BOOL. IsService is false when the call fails or no running instance is
    /// known.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetNamedPipeServerProcessId(SafeHandle pipe, out int serverProcessId);
}
