using System.ComponentModel;
using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.Core.Models;
using TreiberPilot.Core.Services;

namespace TreiberPilot.Worker;

/// <summary>
/// Die geplante Windows-Aufgabe für den Wartungslauf: sie startet TreiberPilot alle N Tage mit
/// <c>--background</c>, als angemeldeter Benutzer mit eingeschränkten Rechten. Eingerichtet, gelesen und
/// entfernt wird sie mit schtasks.exe; unter Windows liegt es im Systemordner, auf anderen Systemen wird
/// ein Programm dieses Namens über PATH gesucht.
/// </summary>
public sealed class SchtasksMaintenanceScheduler : IMaintenanceScheduler
{
    public const string TaskName = @"TreiberPilot\Wartung";

    public const string BackgroundArgument = "--background";

    /// <summary>schtasks accepts /SC DAILY /MO 1 to 365.</summary>
    public const int MaxDaysInterval = 365;

    private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(1);
    private static readonly XNamespace TaskXml = "http://schemas.microsoft.com/windows/2004/02/mit/task";

    private readonly ILogger<SchtasksMaintenanceScheduler> _logger;

    public SchtasksMaintenanceScheduler(ILogger<SchtasksMaintenanceScheduler> logger)
    {
        _logger = logger;
    }

    public static string ExecutablePath => ToolProcess.SystemTool("schtasks.exe");

    public async Task<MaintenanceTaskState?> GetStateAsync(CancellationToken cancellationToken)
    {
        var (state, _) = await QueryAsync(cancellationToken).ConfigureAwait(false);
        return state;
    }

    /// <summary>
    /// Richtet die Aufgabe für <paramref name="daysInterval"/> Tage ein, oder entfernt sie bei
    /// <see langword="null"/>. Eine Aufgabe, die schon so eingerichtet ist, bleibt unverändert.
    /// </summary>
    public async Task<MaintenanceTaskState?> ApplyAsync(int? daysInterval, CancellationToken cancellationToken)
    {
        if (daysInterval is < 1 or > MaxDaysInterval)
        {
            throw new ArgumentOutOfRangeException(nameof(daysInterval), daysInterval,
                $"Der Rhythmus muss zwischen 1 und {MaxDaysInterval} Tagen liegen.");
        }

        var (current, task) = await QueryAsync(cancellationToken).ConfigureAwait(false);
        if (!current.IsSupported)
        {
            return current;
        }

        if (daysInterval is not { } days)
        {
            if (!current.IsRegistered)
            {
                return current;
            }

            var (deleted, deleteOutput) = await RunAsync(["/Delete", "/F", "/TN", TaskName], cancellationToken).ConfigureAwait(false);
            if (!deleted)
            {
                _logger.LogWarning("Geplante Aufgabe {Task} nicht entfernt: {Output}", TaskName, deleteOutput);
                return current with { Message = "Die geplante Wartung konnte nicht entfernt werden: " + deleteOutput };
            }

            _logger.LogInformation("Geplante Aufgabe {Task} entfernt.", TaskName);
            return NotRegistered;
        }

        var executable = Environment.ProcessPath
            ?? throw new InvalidOperationException("Der Pfad des laufenden Programms ist nicht bekannt.");
        // Recreating a task moves its start to now, so a task that already runs this program at
        // this interval is left as it is; otherwise every start of the app would postpone the run.
        if (task is { } existing && existing.DaysInterval == days
            && string.Equals(existing.Command?.Trim().Trim('"'), executable, StringComparison.OrdinalIgnoreCase)
            && string.Equals(existing.Arguments?.Trim(), BackgroundArgument, StringComparison.Ordinal))
        {
            return current;
        }

        // Without /RU the task runs as the signed-in user, and only while that user is logged on,
        // so the run can show its tray note.
        var (created, createOutput) = await RunAsync(
            ["/Create", "/F", "/SC", "DAILY", "/MO", days.ToString(CultureInfo.InvariantCulture), "/TN", TaskName,
             "/TR", $"\"{executable}\" {BackgroundArgument}", "/RL", "LIMITED"],
            cancellationToken).ConfigureAwait(false);
        if (!created)
        {
            _logger.LogWarning("Geplante Aufgabe {Task} nicht eingerichtet: {Output}", TaskName, createOutput);
            return current with { Message = "Die geplante Wartung konnte nicht eingerichtet werden: " + createOutput };
        }

        _logger.LogInformation("Geplante Aufgabe {Task} eingerichtet: alle {Days} Tage.", TaskName, days);
        // The state is read back from Windows rather than assumed from the request.
        var (state, _) = await QueryAsync(cancellationToken).ConfigureAwait(false);
        return state;
    }

    private static MaintenanceTaskState NotRegistered =>
        new(true, false, null, "Es ist keine automatische Wartung geplant.");

    private async Task<(MaintenanceTaskState State, ScheduledTask? Task)> QueryAsync(CancellationToken cancellationToken)
    {
        bool found;
        string output;
        try
        {
            (found, output) = await RunAsync(["/Query", "/TN", TaskName, "/XML"], cancellationToken).ConfigureAwait(false);
        }
        catch (Win32Exception exception)
        {
            _logger.LogWarning(exception, "{Program} ließ sich nicht starten.", ExecutablePath);
            return (new MaintenanceTaskState(false, false, null,
                "Die Windows-Aufgabenplanung ist nicht erreichbar; eine automatische Wartung lässt sich nicht einrichten."), null);
        }

        // schtasks answers a missing task with exit code 1 and a message in the system's
        // language, so the exit code is all that is read.
        if (!found)
        {
            _logger.LogDebug("Geplante Aufgabe {Task} nicht gefunden: {Output}", TaskName, output);
            return (NotRegistered, null);
        }

        var task = Parse(output);
        var message = task?.DaysInterval switch
        {
            null => "Die automatische Wartung ist eingerichtet, ihr Rhythmus ließ sich aber nicht lesen.",
            1 => "Die automatische Wartung läuft täglich im Hintergrund.",
            { } days => $"Die automatische Wartung läuft alle {days} Tage im Hintergrund.",
        };
        return (new MaintenanceTaskState(true, true, task?.DaysInterval, message), task);
    }

    /// <summary>
    /// Reads the interval and the program of the task's XML (Task Scheduler schema). The text is
    /// parsed as a string, so the declared UTF-16 encoding is ignored.
    /// </summary>
    private static ScheduledTask? Parse(string xml)
    {
        try
        {
            var document = XDocument.Parse(xml.Trim());
            var interval = document.Descendants(TaskXml + "ScheduleByDay").Elements(TaskXml + "DaysInterval").FirstOrDefault()?.Value;
            var exec = document.Descendants(TaskXml + "Exec").FirstOrDefault();
            return new ScheduledTask(
                int.TryParse(interval, NumberStyles.Integer, CultureInfo.InvariantCulture, out var days) ? days : null,
                exec?.Element(TaskXml + "Command")?.Value,
                exec?.Element(TaskXml + "Arguments")?.Value);
        }
        catch (XmlException)
        {
            return null;
        }
    }

    /// <summary>
    /// Runs schtasks; true for exit code 0. The output comes back trimmed, standard error after
    /// standard output. A run past the timeout is killed and throws, so it never reads as a
    /// missing task.
    /// </summary>
    private static async Task<(bool Success, string Output)> RunAsync(IEnumerable<string> arguments, CancellationToken cancellationToken)
    {
        var (exitCode, output, timedOut) = await ToolProcess.RunAsync(ExecutablePath, arguments, Timeout, cancellationToken).ConfigureAwait(false);
        return timedOut
            ? throw new TimeoutException("Die Windows-Aufgabenplanung (schtasks.exe) hat nicht rechtzeitig geantwortet.")
            : (exitCode == 0, output.Trim());
    }

    private sealed record ScheduledTask(int? DaysInterval, string? Command, string? Arguments);
}
