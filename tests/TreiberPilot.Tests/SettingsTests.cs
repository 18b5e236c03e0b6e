/*
 * Tests the settings service over the real repository. A save trims and validates, and then raises
 * SettingsChanged. An invalid save writes nothing at all. A load replaces each unreadable stored
 * value with its own default while keeping the valid ones.
 */
using TreiberPilot.Core.Enums;
using TreiberPilot.Core.Exceptions;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.Core.Models;

namespace TreiberPilot.Tests;

public sealed class SettingsTests
{
    [Fact]
    public async Task SavedSettingsAreLoadedBack()
    {
        using var host = new TestHost();
        await host.InitializedAsync();
        var service = host.Get<ISettingsService>();
        var backups = Path.Combine(host.Root, "Eigene Sicherungen");
        var changed = new List<AppSettings>();
        service.SettingsChanged += (_, s) => changed.Add(s);

        // The backup folder is padded with spaces on both sides, and the load is expected to
        // return it trimmed.
        var saved = AppSettings.Default with
        {
            ScanSchedule = ScanSchedule.Monthly,
            NotificationsEnabled = false,
            CustomBackupDirectory = "  " + backups + " ",
            DetailedLogging = true,
        };
        await service.SaveAsync(saved, CancellationToken.None);
        var loaded = await service.LoadAsync(CancellationToken.None);

        Assert.Equal(saved with { CustomBackupDirectory = backups }, loaded);
        // One save raises exactly one change event.
        Assert.Single(changed);
    }

    [Fact]
    public async Task InvalidDataDirectoryIsRefusedAndNothingIsWritten()
    {
        using var host = new TestHost();
        await host.InitializedAsync();
        var service = host.Get<ISettingsService>();

        // The schedule change is valid, but the relative backup folder is not, and the error text
        // starts with the field name.
        var error = await Assert.ThrowsAsync<SettingsValidationException>(() => service.SaveAsync(
            AppSettings.Default with { ScanSchedule = ScanSchedule.Daily, CustomBackupDirectory = "relativer\\Ordner" },
            CancellationToken.None));

        Assert.Contains(error.Errors, e => e.StartsWith("Backup-Ordner:", StringComparison.Ordinal));
        // The load returns defaults, so the valid schedule was not written either, and the save is
        // all or nothing.
        Assert.Equal(AppSettings.Default with { CustomBackupDirectory = null }, await service.LoadAsync(CancellationToken.None));
    }

    [Fact]
    public async Task StoredInvalidValuesFallBackToTheirDefaultsOneByOne()
    {
        using var host = new TestHost();
        await host.InitializedAsync();
        // Writing raw keys through the repository stores values the service would refuse.
        await host.Get<ISettingsRepository>().SetManyAsync(new Dictionary<string, string?>
        {
            ["scan.schedule"] = "7",
            ["watchlist.interval"] = "Daily",
            ["notifications.enabled"] = "vielleicht",
            ["backup.customDirectory"] = "nur-relativ",
        }, CancellationToken.None);

        var loaded = await host.Get<ISettingsService>().LoadAsync(CancellationToken.None);

        // Only "Daily" parses. "7", "vielleicht" and the relative folder each fall back alone, and
        // the folder ends up null.
        Assert.Equal(AppSettings.Default with { WatchlistInterval = ScanSchedule.Daily, CustomBackupDirectory = null }, loaded);
    }
}
