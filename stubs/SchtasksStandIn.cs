// Stand-in for schtasks.exe (the Windows Task Scheduler as SchtasksMaintenanceScheduler uses it):
// keeps the machine's scheduled tasks in scheduled-tasks.json and prints what schtasks prints. It
// runs as "schtasks.exe" on PATH (see StandInPrograms). Commands: /Create /SC DAILY /MO <days>
// /TN <name> /TR <command line> [/RL LIMITED|HIGHEST] [/F], which starts the schedule now as
// schtasks does without /ST and refuses to replace a task without /F; /Delete /TN <name> [/F];
// /Query /TN <name> /XML, which prints the task in the Task Scheduler's XML. Other schedule types
// are not kept here.
using System.Globalization;
using System.Xml.Linq;

namespace TreiberPilot.Stubs;

public static class SchtasksStandIn
{
    public const string File = "scheduled-tasks.json";

    private static readonly XNamespace TaskXml = "http://schemas.microsoft.com/windows/2004/02/mit/task";

    /// <summary>One scheduled task: its path (without the leading backslash), its program and arguments as
    /// schtasks splits /TR, its daily interval and first start.</summary>
    public sealed record ScheduledTask(string Name, string Command, string? Arguments, int DaysInterval, DateTime StartBoundary,
        string RunLevel = "LIMITED");

    public static int Run(MachineFolder machine, IReadOnlyList<string> args, TextWriter output, TextWriter error)
    {
        var tasks = machine.Read<List<ScheduledTask>>(File) ?? [];
        var verb = args.FirstOrDefault()?.ToUpperInvariant();
        var options = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        for (var i = 1; i < args.Count; i++)
        {
            var takesValue = args[i].ToUpperInvariant() is "/SC" or "/MO" or "/TN" or "/TR" or "/RL";
            if (!args[i].StartsWith('/') || (takesValue && i + 1 >= args.Count))
            {
                return Fail(error, $"ERROR: Invalid argument/option - '{args[i]}'.\r\nType \"SCHTASKS {verb} /?\" for usage.");
            }

            options[args[i]] = takesValue ? args[++i] : null;
        }

        var name = options.GetValueOrDefault("/TN")?.TrimStart('\\');
        if (name is null or "")
        {
            return Fail(error, "ERROR: Invalid syntax. Mandatory option '/tn' is missing.");
        }

        var existing = tasks.FindIndex(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
        switch (verb)
        {
            case "/CREATE":
                if (!string.Equals(options.GetValueOrDefault("/SC"), "DAILY", StringComparison.OrdinalIgnoreCase)
                    || options.GetValueOrDefault("/TR") is not { Length: > 0 } run)
                {
                    return Fail(error, "ERROR: Invalid syntax.");
                }

                if (!int.TryParse(options.GetValueOrDefault("/MO") ?? "1", NumberStyles.None, CultureInfo.InvariantCulture, out var days)
                    || days is < 1 or > 365)
                {
                    return Fail(error, "ERROR: Invalid value for /MO option.");
                }

                if (existing >= 0 && !options.ContainsKey("/F"))
                {
                    return Fail(error, "ERROR: Cannot create a file when that file already exists.");
                }

                // A quoted program ends at its closing quote, which schtasks keeps; otherwise at the first space.
                var end = run.StartsWith('"') ? run.IndexOf('"', 1) + 1 : run.IndexOf(' ');
                end = end <= 0 ? run.Length : end;
                var rest = run[end..].Trim();
                var now = DateTime.Now;
                var task = new ScheduledTask(name, run[..end], rest.Length == 0 ? null : rest, days,
                    now.AddTicks(-(now.Ticks % TimeSpan.TicksPerSecond)), options.GetValueOrDefault("/RL")?.ToUpperInvariant() ?? "LIMITED");
                if (existing >= 0)
                {
                    tasks[existing] = task;
                }
                else
                {
                    tasks.Add(task);
                }

                machine.Write(File, tasks);
                output.WriteLine($"SUCCESS: The scheduled task \"{name}\" has successfully been created.");
                return 0;

            case "/DELETE" when existing >= 0:
                tasks.RemoveAt(existing);
                machine.Write(File, tasks);
                output.WriteLine($"SUCCESS: The scheduled task \"{name}\" was successfully deleted.");
                return 0;

            case "/QUERY" when existing >= 0 && options.ContainsKey("/XML"):
                output.WriteLine("<?xml version=\"1.0\" encoding=\"UTF-16\"?>");
                output.WriteLine(Xml(tasks[existing]).ToString());
                return 0;

            case "/DELETE" or "/QUERY" when existing < 0:
                return Fail(error, "ERROR: The system cannot find the file specified.");

            default:
                return Fail(error, "ERROR: Invalid syntax.");
        }
    }

    private static XElement Xml(ScheduledTask task) =>
        new(TaskXml + "Task", new XAttribute("version", "1.2"),
            new XElement(TaskXml + "RegistrationInfo", new XElement(TaskXml + "URI", "\\" + task.Name)),
            new XElement(TaskXml + "Triggers",
                new XElement(TaskXml + "CalendarTrigger",
                    new XElement(TaskXml + "StartBoundary", task.StartBoundary.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)),
                    new XElement(TaskXml + "Enabled", "true"),
                    new XElement(TaskXml + "ScheduleByDay", new XElement(TaskXml + "DaysInterval", task.DaysInterval)))),
            new XElement(TaskXml + "Principals",
                new XElement(TaskXml + "Principal", new XAttribute("id", "Author"),
                    new XElement(TaskXml + "LogonType", "InteractiveToken"),
                    new XElement(TaskXml + "RunLevel", task.RunLevel == "HIGHEST" ? "HighestAvailable" : "LeastPrivilege"))),
            new XElement(TaskXml + "Settings", new XElement(TaskXml + "Enabled", "true")),
            new XElement(TaskXml + "Actions", new XAttribute("Context", "Author"),
                new XElement(TaskXml + "Exec",
                    new XElement(TaskXml + "Command", task.Command),
                    task.Arguments is null ? null : new XElement(TaskXml + "Arguments", task.Arguments))));

    private static int Fail(TextWriter error, string message)
    {
        error.WriteLine(message);
        return 1;
    }
}
