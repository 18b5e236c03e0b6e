namespace TreiberPilot.Diagnostics;

using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.Core.Models;

/// <summary>
/// windows event log access based on xpath queries, newest entries first and capped per log.
/// the correlation with a device or driver happens afterwards.
/// </summary>
public sealed class WindowsEventLogReader : IWindowsEventLogReader
{
	/// <summary>
	/// longer descriptions are cut to this many characters
	/// </summary>
	private const int MaxMessageLength = 600;

	private readonly ILogger<WindowsEventLogReader> _logger;

	public WindowsEventLogReader(ILogger<WindowsEventLogReader> logger) =>
		_logger = logger;

	/// <summary>
	/// the three queries: errors and warnings of the system log together with events 20001 and 6008,
	/// the device configuration events and the errors of the user mode driver framework
	/// </summary>
	internal static IReadOnlyList<(string LogName, string XPath, bool ToleratedAbsent)> Queries(DateTimeOffset since)
	{
		// time filter computed in utc because that is what the log stores
		var time = $"TimeCreated[@SystemTime>='{since.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture)}']";

		// logs are read in this order and their records are appended one log after another, each
		// log newest first
		return
		[
			(EventClassifier.SystemLog,
				$"*[System[{time} and (Level=1 or Level=2 or Level=3 or EventID=20001 or EventID=6008)]]",
				false),
			// device configuration log, absent or disabled on some systems
			(EventClassifier.KernelPnpLog,
				$"*[System[{time} and (EventID=400 or EventID=411 or EventID=430)]]",
				true),
			// user mode driver framework, absent or disabled on some systems
			(EventClassifier.DriverFrameworksLog,
				$"*[System[{time} and (Level=1 or Level=2)]]",
				true)
		];
	}

	/// <summary>
	/// maxPerLog is clamped to 1..10000, so 0 or a negative value still reads one entry per log;
	/// the blocking reader runs on the thread pool
	/// </summary>
	[SupportedOSPlatform("windows")]
	public Task<EventLogReadResult> ReadAsync(DateTimeOffset since, int maxPerLog, CancellationToken cancellationToken) =>
		Task.Run(() => Read(since, Math.Clamp(maxPerLog, 1, 10000), cancellationToken), cancellationToken);

	[SupportedOSPlatform("windows")]
	private EventLogReadResult Read(DateTimeOffset since, int maxPerLog, CancellationToken cancellationToken)
	{
		var records = new List<RawEventRecord>();
		var problems = new List<string>();
		var capped = false;

		foreach (var (logName, xpath, toleratedAbsent) in Queries(since))
		{
			cancellationToken.ThrowIfCancellationRequested();

			try
			{
				var read = 0;
				// reading newest first makes the cap keep the newest entries
				var query = new EventLogQuery(logName, PathType.LogName, xpath) { ReverseDirection = true };

				using var reader = new EventLogReader(query);
				for (var entry = reader.ReadEvent(); entry is not null; entry = reader.ReadEvent())
				{
					// disposes each record at the end of its iteration, also on break or an
					// exception
					using var entryScope = entry;
					cancellationToken.ThrowIfCancellationRequested();

					// the count includes entries that ToRaw drops, and the cap note is added once
					// per log, on the first entry past the cap
					if (++read > maxPerLog)
					{
						capped = true;
						problems.Add($"Protokoll {logName}: Es wurden nur die neuesten {maxPerLog} passenden Ereignisse ausgewertet.");
						break;
					}

					var raw = ToRaw(entry, logName);
					if (raw is not null)
					{
						records.Add(raw);
					}
				}
			}
			catch (EventLogNotFoundException)
			{
				// EventLogNotFoundException is caught ahead of the EventLogException handler,
				// which would otherwise take it; an error in one log does not stop the others, and
				// cancellation still propagates
				problems.Add(toleratedAbsent
					? $"Protokoll {logName} ist auf diesem PC nicht vorhanden oder ausgeschaltet."
					: $"Protokoll {logName} wurde nicht gefunden.");
			}
			catch (UnauthorizedAccessException)
			{
				problems.Add($"Protokoll {logName} darf ohne Adminrechte nicht gelesen werden.");
			}
			catch (EventLogException ex)
			{
				_logger.LogWarning(ex, "Ereignisprotokoll {Log} konnte nicht gelesen werden", logName);
				problems.Add($"Protokoll {logName} konnte nicht gelesen werden: {ex.Message}");
			}
		}

		return new EventLogReadResult(records, problems, capped);
	}

	[SupportedOSPlatform("windows")]
	private RawEventRecord? ToRaw(EventRecord record, string log)
	{
		// entries without a creation time are skipped but still count toward the cap
		if (record.TimeCreated is not { } created)
		{
			return null;
		}

		IReadOnlyDictionary<string, string> data;
		try
		{
			data = ParseProperties(record.ToXml());
		}
		catch (Exception ex) when (ex is EventLogException or XmlException)
		{
			_logger.LogDebug(ex, "Ereignisdaten nicht lesbar");
			data = new Dictionary<string, string>();
		}

		string? message = null;
		// only critical, error and warning entries get a formatted description; other levels keep
		// only their payload
		if (record.Level is >= 1 and <= 3)
		{
			try
			{
				message = record.FormatDescription();
			}
			catch (EventLogException)
			{
				// description missing or provider gone, the payload values remain
			}
		}

		if (message is not null && message.Length > MaxMessageLength)
		{
			message = message[..MaxMessageLength];
		}

		return new RawEventRecord(
			new DateTimeOffset(created.ToUniversalTime(), TimeSpan.Zero),
			log,
			record.ProviderName ?? string.Empty,
			record.Id,
			record.Level ?? 4, // an entry without level counts as informational
			data,
			message);
	}

	/// <summary>
	/// raw payload as found in eventdata and userdata: unnamed values as position strings "0".."n",
	/// the names as supplied, first occurrence wins for duplicate names.
	/// </summary>
	internal static IReadOnlyDictionary<string, string> ParseProperties(string xml)
	{
		// keys ignore case, so "Name" and "name" collide and the first value is kept
		var properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		var root = XDocument.Parse(xml).Root;
		if (root is null)
		{
			return properties;
		}

		// the position counts every Data element, named ones included, so an unnamed value after
		// two named ones gets key "2"
		var position = 0;
		var eventData = root.Elements().Where(e => e.Name.LocalName == "EventData")
			.SelectMany(e => e.Elements().Where(d => d.Name.LocalName == "Data"));
		foreach (var data in eventData)
		{
			var name = (string?)data.Attribute("Name");
			var key = string.IsNullOrEmpty(name) ? position.ToString(CultureInfo.InvariantCulture) : name;
			properties.TryAdd(key, data.Value);
			position++;
		}

		// userdata wraps its values in a provider element, the element names of the values carry the meaning
		var userData = root.Elements().Where(e => e.Name.LocalName == "UserData")
			.Elements()
			.SelectMany(e => e.Elements());
		foreach (var value in userData)
		{
			// only leaf elements are taken, and a name already set from eventdata keeps its value
			if (!value.HasElements)
			{
				properties.TryAdd(value.Name.LocalName, value.Value);
			}
		}

		return properties;
	}
}
