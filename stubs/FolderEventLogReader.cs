// Stand-in for the Windows event log (WindowsEventLogReader): the event records in the machine
// folder's events/*.xml, in the form `wevtutil qe <log> /f:xml` (one or more <Event> elements) or
// EventRecord.ToXml() writes them. Each log takes the records whose Channel names it, filtered by the
// real reader's queries, newest first; the payload goes through the real ParseProperties.
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.Core.Models;
using TreiberPilot.Diagnostics;

namespace TreiberPilot.Stubs;

public sealed partial class FolderEventLogReader(MachineFolder machine) : IWindowsEventLogReader
{
    public Task<EventLogReadResult> ReadAsync(DateTimeOffset since, int maxPerLog, CancellationToken cancellationToken)
    {
        maxPerLog = Math.Clamp(maxPerLog, 1, 10000);
        // Windows stores the events without the namespace the XPath of the queries leaves out.
        var all = new XElement("Events", ReadEvents().Select(e =>
        {
            var plain = new XElement(e);
            plain.DescendantsAndSelf().Attributes().Where(a => a.IsNamespaceDeclaration).Remove();
            foreach (var element in plain.DescendantsAndSelf())
            {
                element.Name = element.Name.LocalName;
            }

            return plain;
        }));

        var records = new List<RawEventRecord>();
        var notes = new List<string>();
        var truncated = false;
        foreach (var (log, xpath, _) in WindowsEventLogReader.Queries(since))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // XPath 1.0 cannot compare the time strings, so the time part is checked here instead.
            var matching = all.XPathSelectElements(TimeFilter().Replace(xpath, "true()"))
                .Where(e => (string?)e.Element("System")?.Element("Channel") == log)
                .Select(e => ToRaw(e, log))
                .Where(r => r.Time >= since)
                .OrderByDescending(r => r.Time)
                .ToList();
            if (matching.Count > maxPerLog)
            {
                truncated = true;
                notes.Add($"Protokoll {log}: Es wurden nur die neuesten {maxPerLog} passenden Ereignisse ausgewertet.");
            }

            records.AddRange(matching.Take(maxPerLog));
        }

        return Task.FromResult(new EventLogReadResult(records, notes, truncated));
    }

    private IEnumerable<XElement> ReadEvents()
    {
        var folder = Path.Combine(machine.Path, MachineFolder.EventsFolder);
        if (!Directory.Exists(folder))
        {
            yield break;
        }

        foreach (var file in Directory.EnumerateFiles(folder, "*.xml").Order(StringComparer.Ordinal))
        {
            using var reader = XmlReader.Create(file, new XmlReaderSettings { ConformanceLevel = ConformanceLevel.Fragment });
            reader.MoveToContent();
            while (!reader.EOF)
            {
                if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "Event")
                {
                    yield return (XElement)XNode.ReadFrom(reader);
                }
                else
                {
                    reader.Read();
                }
            }
        }
    }

    private static RawEventRecord ToRaw(XElement e, string log)
    {
        var system = e.Element("System")!;
        var level = int.TryParse((string?)system.Element("Level"), CultureInfo.InvariantCulture, out var l) ? l : 4;
        // Like FormatDescription, only critical, error and warning entries carry a description.
        var message = level is >= 1 and <= 3 ? (string?)e.Element("RenderingInfo")?.Element("Message") : null;
        return new RawEventRecord(
            DateTimeOffset.Parse((string)system.Element("TimeCreated")!.Attribute("SystemTime")!, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal),
            log,
            (string?)system.Element("Provider")?.Attribute("Name") ?? "",
            int.Parse((string)system.Element("EventID")!, CultureInfo.InvariantCulture),
            level,
            WindowsEventLogReader.ParseProperties(e.ToString()),
            message is { Length: > 600 } ? message[..600] : message);
    }

    [GeneratedRegex(@"TimeCreated\[@SystemTime>='[^']*'\]")]
    private static partial Regex TimeFilter();
}
