/*
 * Turns the stored states of the previous capture and the current device list into history
 * entries, all stamped with the same detection time. Each current device is looked up among the
 * previous states by instance id. A match can yield presence, driver and problem events, while a
 * device with no match yields Added. Previous devices missing from the current list yield Removed
 * entries at the end, after all per-device events.
 */
using TreiberPilot.Core.Enums;
using TreiberPilot.Core.Models;

namespace TreiberPilot.Core.Services;

/// <summary>Vergleicht zwei Geräteerfassungen und benennt, was sich dazwischen geändert hat.</summary>
public static class DeviceChangeDetector
{
    /// <summary>
    /// Devices are matched by instance id, ignoring case. The very first capture gives a single
    /// Inventory entry rather than one "new device" entry per device.
    /// </summary>
    public static IReadOnlyList<DeviceHistoryEntry> Compare(
        IReadOnlyList<DeviceSnapshotState> previous, IReadOnlyList<HardwareDevice> current, DateTimeOffset detectedAt)
    {
        ArgumentNullException.ThrowIfNull(previous);
        ArgumentNullException.ThrowIfNull(current);
        var changes = new List<DeviceHistoryEntry>();
        // With no previous states only one summary entry is produced, and when the current list is
        // empty as well, nothing at all.
        if (previous.Count == 0)
        {
            if (current.Count > 0)
            {
                changes.Add(new DeviceHistoryEntry(detectedAt, DeviceHistoryEventType.Inventory, "", "",
                    $"Erste Geräteerfassung: {current.Count} Geräte."));
            }

            return changes;
        }

        var before = new Dictionary<string, DeviceSnapshotState>(StringComparer.OrdinalIgnoreCase);
        foreach (var state in previous)
        {
            // TryAdd keeps the first state for a duplicate id instead of throwing.
            before.TryAdd(state.InstanceId, state);
        }

        foreach (var device in current)
        {
            void Add(DeviceHistoryEventType type, string description) =>
                changes.Add(new DeviceHistoryEntry(detectedAt, type, device.Id, device.DeviceName, description));

            if (!before.TryGetValue(device.Id, out var old))
            {
                Add(DeviceHistoryEventType.Added, "Das Gerät wurde zum ersten Mal erkannt.");
                continue;
            }

            // A previous state counts as present unless its status was NotPresent; a change in
            // either direction gives Reconnected or Removed.
            var wasPresent = old.Status != DeviceStatus.NotPresent;
            if (wasPresent != device.IsPresent)
            {
                Add(device.IsPresent ? DeviceHistoryEventType.Reconnected : DeviceHistoryEventType.Removed,
                    device.IsPresent ? "Das Gerät ist wieder angeschlossen." : "Das Gerät ist nicht mehr angeschlossen.");
            }

            // Version and INF are compared trimmed and ignoring case, with null treated like
            // empty, so "1.0 " against "1.0" is no change. Blank values print as "keine Angabe".
            if (!Same(old.DriverVersion, device.DriverVersion) || !Same(old.InfName, device.InfName))
            {
                Add(DeviceHistoryEventType.DriverChanged,
                    $"Treiber {Text(old.DriverVersion)} ({Text(old.InfName)}) → {Text(device.DriverVersion)} ({Text(device.InfName)}).");
            }

            // Only Error and DriverMissing count as an earlier problem. A device whose problem
            // goes away is reported as resolved only while it is present, so unplugging it is not
            // read as a fix.
            var hadProblem = old.Status is DeviceStatus.Error or DeviceStatus.DriverMissing;
            if (!hadProblem && device.HasProblem)
            {
                // The code is appended only when it is positive; for example, code 28 adds " (Code
                // 28)" after the text for that code.
                Add(DeviceHistoryEventType.ProblemDetected, DeviceProblemCodes.Explain(device.Status, device.ErrorCode)
                    + (device.ErrorCode is > 0 ? $" (Code {device.ErrorCode})" : ""));
            }
            else if (hadProblem && !device.HasProblem && device.IsPresent)
            {
                Add(DeviceHistoryEventType.ProblemResolved, "Windows meldet für das Gerät keinen Fehler mehr.");
            }
        }

        // Previous devices missing from the current list are reported once, because those that
        // were already NotPresent before get no second Removed entry.
        var listed = new HashSet<string>(current.Select(d => d.Id), StringComparer.OrdinalIgnoreCase);
        foreach (var gone in previous.Where(p => !listed.Contains(p.InstanceId) && p.Status != DeviceStatus.NotPresent))
        {
            changes.Add(new DeviceHistoryEntry(detectedAt, DeviceHistoryEventType.Removed, gone.InstanceId, gone.DeviceName,
                "Das Gerät wurde bei dieser Erfassung nicht mehr gefunden."));
        }

        return changes;
    }

    private static bool Same(string? a, string? b) =>
        string.Equals(a?.Trim() ?? "", b?.Trim() ?? "", StringComparison.OrdinalIgnoreCase);

    private static string Text(string? value) => string.IsNullOrWhiteSpace(value) ? "keine Angabe" : value;
}
