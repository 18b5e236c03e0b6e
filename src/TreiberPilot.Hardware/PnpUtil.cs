using System.Globalization;
using Microsoft.Extensions.Logging;
using TreiberPilot.Core.Services;

namespace TreiberPilot.Hardware;

/// <summary>
/// Startet pnputil.exe und zerlegt seine Ausgabe. Unter Windows liegt es im Systemordner; auf
/// anderen Systemen wird ein Programm dieses Namens über PATH gesucht.
/// </summary>
public static class PnpUtil
{
    public static string ExecutablePath => ToolProcess.SystemTool("pnputil.exe");

    /// <summary>Runs pnputil; see <see cref="ToolProcess.RunAsync"/>.</summary>
    public static Task<(int? ExitCode, string Output, bool TimedOut)> RunAsync(
        IEnumerable<string> arguments, TimeSpan timeout, CancellationToken cancellationToken) =>
        ToolProcess.RunAsync(ExecutablePath, arguments, timeout, cancellationToken);

    /// <summary>
    /// Runs pnputil for its output. Null when it could not be started (Started false), or ran past
    /// the timeout or ended with an error (Started true); each case is logged.
    /// </summary>
    public static async Task<(string? Output, bool Started)> ReadAsync(
        string[] arguments, TimeSpan timeout, ILogger logger, CancellationToken cancellationToken)
    {
        var command = string.Join(' ', arguments);
        (int? ExitCode, string Output, bool TimedOut) run;
        try
        {
            run = await RunAsync(arguments, timeout, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            logger.LogWarning(exception, "pnputil {Command} konnte nicht gestartet werden.", command);
            return (null, false);
        }

        if (run.TimedOut || run.ExitCode != 0)
        {
            logger.LogWarning("pnputil {Command}: Exitcode {Code}, Zeitüberschreitung {TimedOut}.", command, run.ExitCode, run.TimedOut);
            return (null, true);
        }

        return (run.Output, true);
    }

    /// <summary>
    /// The lines of the output that carry a value ("Name:   Value") and the blank lines between
    /// records. Only values are kept: pnputil prints its names in the language of Windows, so the
    /// parsers go by the order of the lines and the shape of the values instead.
    /// </summary>
    public static IEnumerable<(bool Blank, int Depth, string Value)> Lines(string output)
    {
        foreach (var line in output.Split('\n'))
        {
            var colon = line.IndexOf(':');
            if (string.IsNullOrWhiteSpace(line))
            {
                yield return (true, 0, "");
            }
            else if (colon > 0)
            {
                yield return (false, line.Length - line.TrimStart().Length, line[(colon + 1)..].Trim());
            }
        }
    }

    /// <summary>The records of the output, each as the values of its lines; blank lines separate them.</summary>
    public static IReadOnlyList<IReadOnlyList<string>> Records(string output)
    {
        var records = new List<IReadOnlyList<string>>();
        var current = new List<string>();
        foreach (var (blank, _, value) in Lines(output).Append((true, 0, "")))
        {
            if (!blank)
            {
                current.Add(value);
            }
            else if (current.Count > 0)
            {
                records.Add(current);
                current = [];
            }
        }

        return records;
    }

    /// <summary>Index of the "date version" value, e.g. "08/29/2023 1.3.40.14", or -1.</summary>
    public static int DriverVersionIndex(IReadOnlyList<string> values)
    {
        for (var i = 0; i < values.Count; i++)
        {
            if (ParseDriverVersion(values[i]) is { Date: not null, Version: not null })
            {
                return i;
            }
        }

        return -1;
    }

    public static bool IsInf(string value) => value.EndsWith(".inf", StringComparison.OrdinalIgnoreCase);

    public static Guid? AsGuid(string value) => value.StartsWith('{') && Guid.TryParse(value, out var guid) ? guid : null;

    /// <summary>"MM/dd/yyyy 1.2.3.4" as pnputil prints it: the date and the version.</summary>
    public static (DateTimeOffset? Date, string? Version) ParseDriverVersion(string? value)
    {
        var parts = (value ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2)
        {
            return (null, parts.Length == 1 ? parts[0] : null);
        }

        var date = DateTime.TryParseExact(parts[0], ["MM/dd/yyyy", "M/d/yyyy", "dd.MM.yyyy"], CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed)
            ? new DateTimeOffset(parsed, TimeSpan.Zero)
            : (DateTimeOffset?)null;
        return (date, parts[^1]);
    }
}
