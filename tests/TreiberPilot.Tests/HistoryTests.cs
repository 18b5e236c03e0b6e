/*
 * Checks that IHistoryService merges device snapshots, scan entries and installation records into
 * one list sorted newest first. Differences between consecutive SaveSnapshotAsync calls appear as
 * entries dated with the later snapshot's time: changed driver, device error, new, removed,
 * reconnected and fixed devices. The second test checks that a state kept across snapshots is
 * recorded only when it changes.
 */
using TreiberPilot.Core.Enums;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.Core.Models;

namespace TreiberPilot.Tests;

public sealed class HistoryTests
{
    /// <summary>
    /// A fixed UTC start, so every date in the assertions is an exact offset from it.
    /// </summary>
    private static readonly DateTimeOffset Start = new(2026, 3, 1, 8, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// InfName is set only when a version is given, so device C gets no driver at all.
    /// </summary>
    private static HardwareDevice Device(string id, DeviceStatus status, string? version, int? code = null) => new()
    {
        Id = id,
        DeviceInstanceId = id,
        DeviceName = "Gerät " + id,
        Status = status,
        ErrorCode = code,
        DriverVersion = version,
        InfName = version is null ? null : "oem1.inf",
    };

    [Fact]
    public async Task HistoryMergesWhatTheRepositoriesRecordedNewestFirst()
    {
        using var host = new TestHost();
        await host.InitializedAsync();
        var devices = host.Get<IDeviceRepository>();

        // This first snapshot also yields entries, dated Start, which end up last in the history.
        await devices.SaveSnapshotAsync([Device("A", DeviceStatus.Working, "1.0"), Device("B", DeviceStatus.Working, "2.0")], Start, CancellationToken.None);
        await host.Get<IScanHistoryRepository>().AddAsync(new ScanHistoryEntry
        {
            ScanDate = Start.AddHours(1), DevicesScanned = 2, Outcome = OperationOutcome.Succeeded,
        }, CancellationToken.None);
        // At +2 h, A moves to 1.1 with code 43, which gives two entries. B is missing, so it is
        // removed, and C is new.
        await devices.SaveSnapshotAsync(
            [Device("A", DeviceStatus.Error, "1.1", 43), Device("C", DeviceStatus.Working, null)], Start.AddHours(2), CancellationToken.None);
        await host.Get<IInstallationHistoryRepository>().SaveAsync(new InstallationRecord(
            "A", "Gerät A", "Windows Update", null, "1.0", "1.1", "1.1", OperationOutcome.Succeeded, RestartRequirement.NotRequired,
            0, "Installiert.", null, null, null, null, null, Start.AddHours(3)), CancellationToken.None);

        var history = await host.Get<IHistoryService>().GetAsync(null, CancellationToken.None);

        // The dates must equal the same dates sorted descending.
        Assert.Equal(history.OrderByDescending(e => e.Date).Select(e => e.Date), history.Select(e => e.Date));
        // The install at +3 h is the newest entry, so it comes first.
        Assert.Equal(HistoryCategory.Installation, history[0].Category);
        var latestScan = history.Where(e => e.Date == Start.AddHours(2)).ToList();
        Assert.Contains(latestScan, e => e.Title == "Treiber geändert: Gerät A");
        Assert.Contains(latestScan, e => e.Title == "Gerätefehler: Gerät A" && e.IsProblem && e.Detail.Contains("Code 43"));
        Assert.Contains(latestScan, e => e.Title == "Neues Gerät: Gerät C");
        Assert.Contains(latestScan, e => e.Title == "Gerät entfernt: Gerät B");
        Assert.Contains(history, e => e.Category == HistoryCategory.Scan && e.Date == Start.AddHours(1));
        Assert.Equal(HistoryCategory.Device, history[^1].Category);
        Assert.Equal(Start, history[^1].Date);

        // The removed device stays in the repository with NotPresent status instead of being
        // deleted.
        var notPresent = (await devices.GetAllAsync(CancellationToken.None)).Single(d => d.Id == "B");
        Assert.Equal(DeviceStatus.NotPresent, notPresent.Status);
    }

    [Fact]
    public async Task ReturningDevicesAndSolvedProblemsAreRecordedOnce()
    {
        using var host = new TestHost();
        await host.InitializedAsync();
        var devices = host.Get<IDeviceRepository>();
        // A starts with code 10 and B is present.
        await devices.SaveSnapshotAsync([Device("A", DeviceStatus.Error, "1.0", 10), Device("B", DeviceStatus.Working, "1.0")], Start, CancellationToken.None);
        // At +1 h A is fixed and B has vanished. At +2 h nothing changes, and at +3 h B returns.
        await devices.SaveSnapshotAsync([Device("A", DeviceStatus.Working, "1.0")], Start.AddHours(1), CancellationToken.None);
        await devices.SaveSnapshotAsync([Device("A", DeviceStatus.Working, "1.0")], Start.AddHours(2), CancellationToken.None);
        await devices.SaveSnapshotAsync([Device("A", DeviceStatus.Working, "1.0"), Device("B", DeviceStatus.Working, "1.0")], Start.AddHours(3), CancellationToken.None);

        // Reading from one minute after Start leaves out the entries of the first snapshot.
        var titles = (await host.Get<IHistoryService>().GetAsync(Start.AddMinutes(1), CancellationToken.None)).Select(e => e.Title).ToList();

        // Exactly three titles: B staying absent at +2 h and A staying fixed add nothing.
        Assert.Equal(["Gerät wieder angeschlossen: Gerät B", "Gerät entfernt: Gerät B", "Fehler behoben: Gerät A"], titles);
    }
}
