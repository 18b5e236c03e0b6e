/*
 * Builds a per-device driver inventory by taking a device snapshot from the hardware service,
 * reading the driver packages, joining the two in the static Build method, saving the result and
 * keeping it in Current. GetOrRefreshAsync reuses Current while the hardware service returns the
 * same snapshot object, and RefreshAsync always refreshes the hardware and rebuilds. Both paths
 * hold one semaphore for their whole run, so only one build and save happens at a time.
 */
using Microsoft.Extensions.Logging;
using TreiberPilot.Core.Enums;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.Core.Models;

namespace TreiberPilot.DriverEngine;

/// <summary>
/// Baut das Treiberinventar aus Geräten und Treiberpaketen.
/// </summary>
public sealed class DriverInventoryService : IDriverInventoryService, IDisposable
{
    private readonly IHardwareInventoryService _hardware;
    private readonly IDriverPackageSource _packages;
    private readonly IDriverRepository _repository;
    private readonly TimeProvider _time;
    private readonly ILogger<DriverInventoryService> _logger;
    /// <summary>
    /// A single-slot gate shared by GetOrRefreshAsync and RefreshAsync; it is released in their
    /// finally blocks and freed in Dispose.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public DriverInventoryService(
        IHardwareInventoryService hardware,
        IDriverPackageSource packages,
        IDriverRepository repository,
        TimeProvider time,
        ILogger<DriverInventoryService> logger)
    {
        _hardware = hardware;
        _packages = packages;
        _repository = repository;
        _time = time;
        _logger = logger;
    }

    /// <inheritdoc />
    public DriverInventory? Current { get; private set; }

    /// <inheritdoc />
    public async Task<IReadOnlyList<InstalledDriver>> GetInstalledDriversAsync(CancellationToken cancellationToken)
    {
        var inventory = await GetOrRefreshAsync(cancellationToken).ConfigureAwait(false);
        // OfType drops entries whose driver is null, such as devices with neither an inf name nor
        // a version, so the list can be shorter than Entries.
        return inventory.Entries.Select(entry => entry.Driver).OfType<InstalledDriver>().ToList();
    }

    /// <inheritdoc />
    public async Task<DriverInventory> GetOrRefreshAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var devices = await _hardware.GetOrRefreshAsync(cancellationToken).ConfigureAwait(false);
            // The check compares references, not content, so a new snapshot with equal devices
            // still triggers a rebuild; on the first call Current is null and a build always runs.
            if (Current is not null && ReferenceEquals(Current.Devices, devices))
            {
                return Current;
            }

            return await BuildAsync(devices, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <inheritdoc />
    public async Task<DriverInventory> RefreshAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // This path forces a fresh hardware scan instead of the hardware service's cached
            // snapshot, and it never reuses Current.
            var devices = await _hardware.RefreshAsync(cancellationToken).ConfigureAwait(false);
            return await BuildAsync(devices, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<DriverInventory> BuildAsync(DeviceInventory devices, CancellationToken cancellationToken)
    {
        var packageResult = await _packages.ReadPackagesAsync(cancellationToken).ConfigureAwait(false);
        var inventory = Build(devices, packageResult, _time.GetUtcNow());

        try
        {
            await _repository.SaveAsync(inventory, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogError(exception, "Das Treiberinventar konnte nicht in der Datenbank gespeichert werden.");
        }

        _logger.LogInformation(
            "Treiberinventar: {Installed} Treiber ({ThirdParty} Drittanbieter), {Missing} fehlend, {Packages} Pakete im Treiberspeicher.",
            inventory.InstalledCount,
            inventory.ThirdPartyCount,
            inventory.MissingCount,
            packageResult.Packages.Count);

        // Current is set while the gate is still held, so a caller waiting on the gate sees the
        // new inventory.
        Current = inventory;
        return inventory;
    }

    /// <summary>
    /// Kombiniert Geräte und Treiberpakete ohne Netzwerk und ohne Systemänderung.
    /// </summary>
    /// <remarks>
    /// Ordnet jedem vorhandenen Gerät seinen installierten Treiber zu. Ein Paket wird
    /// über den veröffentlichten Namen der Drittanbieter-Infdatei (<c>OEMxx.inf</c>)
    /// mit dem Gerät verknüpft.
    /// </remarks>
    public static DriverInventory Build(
        DeviceInventory devices,
        DriverPackageReadResult packages,
        DateTimeOffset createdAt)
    {
        ArgumentNullException.ThrowIfNull(devices);
        ArgumentNullException.ThrowIfNull(packages);

        // Packages are keyed case-insensitively by published name, and for duplicates only the
        // first package in source order is kept, so "oem5.inf" and "OEM5.INF" collapse to one
        // entry.
        var byName = packages.Packages
            .GroupBy(package => package.PublishedName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => group.First(),
                StringComparer.OrdinalIgnoreCase);

        // Only present devices are included, and each one gets an entry even when ToDriver returns
        // null.
        var entries = devices.PresentDevices
            .Select(device => new DriverEntry(device, ToDriver(device, byName)))
            .ToList();

        return new DriverInventory(devices, entries, packages, createdAt);
    }

    /// <summary>
    /// Erkennt eine Drittanbieter-Infdatei: <c>OEM</c> gefolgt von einer laufenden Nummer.
    /// </summary>
    public static bool IsThirdPartyInf(string? infName)
    {
        if (infName is null
            || !infName.StartsWith("oem", StringComparison.OrdinalIgnoreCase)
            || !infName.EndsWith(".inf", StringComparison.OrdinalIgnoreCase)
            || infName.Length <= 7)
        {
            return false;
        }

        // The slice removes the three-character prefix and the four-character extension, for
        // example "oem12.inf" gives "12" and so true, while "oemx.inf" gives "x" and so false.
        string body = infName[3..^4];
        return body.All(char.IsAsciiDigit);
    }

    /// <summary>
    /// Baut den installierten Treiber eines Geräts.
    /// </summary>
    /// <remarks>
    /// Ohne Infdatei und ohne Versionsangabe gibt es keinen installierten Treiber:
    /// <c>null</c>, nicht ein leerer Datensatz.
    /// </remarks>
    private static InstalledDriver? ToDriver(
        HardwareDevice device,
        IReadOnlyDictionary<string, DriverPackage> packages)
    {
        // Either an inf name or a version alone is enough to report an installed driver.
        if (device.InfName is null && device.DriverVersion is null)
        {
            return null;
        }

        bool thirdParty = IsThirdPartyInf(device.InfName);

        DriverPackage? package = null;
        if (thirdParty)
        {
            // Only third-party inf names are looked up; on a miss TryGetValue leaves package null,
            // so the device values stand alone.
            packages.TryGetValue(device.InfName!, out package);
        }

        return new InstalledDriver
        {
            DeviceId = device.Id,

            // Die Angabe am Gerät hat Vorrang; fehlt sie, gilt die des Pakets.
            Provider = device.DriverProvider ?? package?.Provider,
            Version = device.DriverVersion ?? package?.Version,
            DriverDate = device.DriverDate ?? package?.DriverDate,
            InfName = device.InfName,
            InstallDate = device.DriverInstallDate,

            // Datei-Details nur aus einem zugeordneten Drittanbieter-Paket.
            OriginalInfName = package?.OriginalName,
            SignerName = package?.SignerName,
            SignatureStatus = package?.SignerName is null
                ? SignatureStatus.Unknown
                : SignatureStatus.Signed,

            IsInboxDriver = device.InfName is not null && !thirdParty
        };
    }

    public void Dispose()
    {
        _gate.Dispose();
    }
}
