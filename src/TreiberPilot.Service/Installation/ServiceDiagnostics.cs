/*
 * Runs the privileged diagnostics of the service: it lists the Windows minidumps through
 * MinidumpReader and runs the system tools that SystemToolDefinitions describes. RunToolAsync
 * takes the command, display texts, percentage parsing, decoding and verdict from
 * SystemToolDefinitions. It streams the tool's standard output while reporting progress through
 * the caller's callback. It then returns the verdict with the last twenty output lines and the
 * elapsed time measured with the injected TimeProvider.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using TreiberPilot.Core.Models;
using TreiberPilot.Diagnostics;
using TreiberPilot.Ipc;

namespace TreiberPilot.Service.Installation;

/// <summary>
/// Liest die Minidumps von Windows und führt SFC und DISM aus, wie <see cref="SystemToolDefinitions"/>
/// sie beschreibt – beides braucht die Rechte des Dienstes.
/// </summary>
public sealed class ServiceDiagnostics : IServiceDiagnostics
{
    /// <summary>
    /// Upper bound for one tool run; when it passes, the run is cancelled and the process tree is
    /// killed, just as for a cancellation by the caller.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromHours(3);
    private readonly ServicePaths _paths;
    private readonly TimeProvider _time;
    private readonly ILogger<ServiceDiagnostics> _logger;

    public ServiceDiagnostics(ServicePaths paths, TimeProvider time, ILogger<ServiceDiagnostics> logger)
    {
        _paths = paths;
        _time = time;
        _logger = logger;
    }

    public MinidumpListResult ReadMinidumps(CancellationToken cancellationToken)
    {
        try
        {
            var dumps = MinidumpReader.ReadDirectory(_paths.Minidumps, cancellationToken);
            return new MinidumpListResult(true, dumps, dumps.Count == 0
                ? "Windows hat keine Minidumps gespeichert."
                : $"{dumps.Count} Minidumps gelesen.");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors become a failed result with an empty list; any other
            // exception reaches the caller, and an empty folder still counts as success.
            _logger.LogWarning(exception, "Minidump-Ordner {Folder} nicht lesbar.", _paths.Minidumps);
            return new MinidumpListResult(false, [], "Der Minidump-Ordner von Windows konnte nicht gelesen werden.");
        }
    }

    /// <summary>
    /// A repairing tool runs only when the user confirmed it. Progress goes out as the tool's
    /// percentage changes; the verdict comes from the whole output.
    /// </summary>
    public async Task<SystemToolResult> RunToolAsync(SystemToolRequest request, Func<string, Task> progress, CancellationToken cancellationToken)
    {
        var tool = request.Tool;
        var hint = SystemToolDefinitions.LogHint(tool);
        // An unconfirmed repair returns at once with no exit code and zero duration, before any
        // process starts or any progress is reported.
        if (SystemToolDefinitions.IsRepair(tool) && !request.RepairConfirmed)
        {
            return new SystemToolResult(tool, Core.Models.SystemToolVerdict.Failed, null,
                "Die Reparatur wurde nicht bestätigt und deshalb nicht gestartet.", [], hint, TimeSpan.Zero);
        }

        var (fileName, arguments) = SystemToolDefinitions.Command(tool);
        // On Windows the tool is started by its full path in the system directory, so a program of
        // the same name elsewhere on the search path is not picked up.
        var start = new ProcessStartInfo(OperatingSystem.IsWindows() ? Path.Combine(Environment.SystemDirectory, fileName) : fileName, arguments)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        var started = _time.GetTimestamp();
        await progress($"{SystemToolDefinitions.DisplayName(tool)} läuft – Dauer {SystemToolDefinitions.ExpectedDuration(tool)} …").ConfigureAwait(false);
        _logger.LogInformation("Systemwerkzeug: {Command}", SystemToolDefinitions.CommandLine(tool));

        using var process = Process.Start(start) ?? throw new InvalidOperationException(fileName + " konnte nicht gestartet werden.");
        using var timer = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timer.CancelAfter(Timeout);
        // Standard error is drained in parallel so that a full error pipe cannot stall the tool
        // while standard output is read; its text is not used in the result.
        var error = process.StandardError.ReadToEndAsync(timer.Token);
        var output = new MemoryStream();
        var buffer = new byte[4096];
        double? shown = null;
        try
        {
            int read;
            while ((read = await process.StandardOutput.BaseStream.ReadAsync(buffer, timer.Token).ConfigureAwait(false)) > 0)
            {
                output.Write(buffer, 0, read);
                // The meter is read from the newest chunk, so a redraw within the chunk shows its last value.
                if (SystemToolDefinitions.ParsePercent(SystemToolDefinitions.Decode(buffer.AsSpan(0, read))) is { } percent && percent != shown)
                {
                    shown = percent;
                    await progress($"{SystemToolDefinitions.DisplayName(tool)}: {percent:0.#} %").ConfigureAwait(false);
                }
            }

            await process.WaitForExitAsync(timer.Token).ConfigureAwait(false);
            await error.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Killing the whole tree also ends child processes started by the tool; the exception
            // is rethrown, so a timeout reaches the caller as a cancellation.
            process.Kill(entireProcessTree: true);
            throw;
        }

        var text = SystemToolDefinitions.Decode(output.ToArray());
        var (verdict, summary) = SystemToolDefinitions.Interpret(tool, process.ExitCode, text);
        _logger.LogInformation("Systemwerkzeug {Tool}: Exitcode {Code}, {Verdict}.", tool, process.ExitCode, verdict);
        return new SystemToolResult(tool, verdict, process.ExitCode, summary, SystemToolDefinitions.Lines(text).TakeLast(20).ToList(), hint,
            _time.GetElapsedTime(started));
    }
}
