using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using TreiberPilot.Ipc;

namespace TreiberPilot.Service.Ipc;

/// <summary>
/// Die Named Pipe des Dienstes: nimmt Verbindungen an, prüft jeden Aufrufer und gibt seine Anfrage
/// an <see cref="ServiceCommandHandler"/> weiter.
/// </summary>
public sealed class PipeServer : BackgroundService
{
    private readonly ServiceCommandHandler _handler;
    private readonly IPipeClientVerifier _verifier;
    private readonly ILogger<PipeServer> _logger;

    public PipeServer(ServiceCommandHandler handler, IPipeClientVerifier verifier, ILogger<PipeServer> logger)
    {
        _handler = handler;
        _verifier = verifier;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Pipe {Pipe} wartet auf Verbindungen.", PipeProtocol.PipeName);
        var listening = Create();
        try
        {
            while (true)
            {
                // A second instance exists before the first one connects, so the pipe never
                // vanishes between two connections (off Windows the pipe lives as long as an
                // unconnected instance does).
                var spare = Create();
                try
                {
                    await listening.WaitForConnectionAsync(stoppingToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    await spare.DisposeAsync().ConfigureAwait(false);
                    return;
                }

                // Each connection is served on its own, so a long installation does not block a status request.
                _ = ServeAsync(listening, stoppingToken);
                listening = spare;
            }
        }
        finally
        {
            if (!listening.IsConnected)
            {
                await listening.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken stoppingToken)
    {
        await using (pipe)
        {
            try
            {
                var refusal = _verifier.Verify(pipe);
                if (refusal is not null)
                {
                    _logger.LogWarning("Aufrufer abgewiesen: {Reason}", refusal);
                    await PipeProtocol.WriteAsync(pipe, new IpcResponse(IpcResponseTypes.Error, Error: refusal), stoppingToken).ConfigureAwait(false);
                    return;
                }

                IpcRequest? request;
                try
                {
                    request = await PipeProtocol.ReadAsync<IpcRequest>(pipe, stoppingToken).ConfigureAwait(false);
                }
                catch (JsonException)
                {
                    await PipeProtocol.WriteAsync(pipe, new IpcResponse(IpcResponseTypes.Error, Error: "Die Anfrage ist nicht lesbar."), stoppingToken)
                        .ConfigureAwait(false);
                    return;
                }

                if (request is not null)
                {
                    await _handler.HandleAsync(request, response => PipeProtocol.WriteAsync(pipe, response, stoppingToken), stoppingToken)
                        .ConfigureAwait(false);
                }
            }
            catch (Exception exception) when (exception is IOException or ObjectDisposedException or OperationCanceledException)
            {
                // The app went away or the service is stopping.
                _logger.LogDebug(exception, "Verbindung beendet.");
            }
        }
    }

    /// <summary>
    /// On Windows the pipe admits local interactive users to read and write and SYSTEM and the
    /// administrators fully; elsewhere the system's defaults apply.
    /// </summary>
    private static NamedPipeServerStream Create()
    {
        const PipeOptions options = PipeOptions.Asynchronous;
        if (!OperatingSystem.IsWindows())
        {
            return new NamedPipeServerStream(PipeProtocol.PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, options);
        }

        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.InteractiveSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        return NamedPipeServerStreamAcl.Create(PipeProtocol.PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte, options, 0, 0, security);
    }
}
