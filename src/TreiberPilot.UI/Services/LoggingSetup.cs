/*
 * Builds the Serilog logger with its minimum level bound to the shared LevelSwitch, so SetDetailed
 * changes verbosity at run time on a logger already created. Sources under "Microsoft" stay at
 * Warning or above whatever the switch says.
 */
using System.IO;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace TreiberPilot.UI.Services;

/// <summary>Aufbau des Logs: tägliche Dateien, begrenzt in Größe und Anzahl.</summary>
public static class LoggingSetup
{
    /// <summary>
    /// Serilog puts the date into the file name before the extension, and rollOnFileSizeLimit
    /// continues a day that reaches 20 MiB in a numbered follow-on file; only the newest 14 files
    /// are kept.
    /// </summary>
    public static Logger CreateLogger(string logsDirectory)
        => new LoggerConfiguration()
            .MinimumLevel.ControlledBy(LevelSwitch)
            .MinimumLevel.Override("Microsoft", LogEventLevel.Warning)
            .Enrich.FromLogContext()
            .WriteTo.File(
                Path.Combine(logsDirectory, "treiberpilot-.log"),
                rollingInterval: RollingInterval.Day,
                rollOnFileSizeLimit: true,
                fileSizeLimitBytes: 20 * 1024 * 1024,
                retainedFileCountLimit: 14,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {SourceContext}: {Message:lj}{NewLine}{Exception}")
            .CreateLogger();

    /// <summary>Detaillierte Protokollierung ein- oder ausschalten.</summary>
    public static void SetDetailed(bool detailed)
        => LevelSwitch.MinimumLevel = detailed ? LogEventLevel.Debug : LogEventLevel.Information;

    /// <summary>Der Pegelschalter des Logs; Standard ist Information.</summary>
    public static LoggingLevelSwitch LevelSwitch { get; } = new(LogEventLevel.Information);
}
