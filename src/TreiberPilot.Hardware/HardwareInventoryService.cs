using Microsoft.Extensions.Logging;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.Core.Models;

namespace TreiberPilot.Hardware;

/// <summary>
/// Hält die letzte Geräteerfassung und speichert jede neue samt Gerätehistorie in der Datenbank.
/// </summary>
public sealed class HardwareInventoryService : IHardwareInventoryService, IDisposable
{
    private readonly IHardwareDetectionService _detection;
    private readonly IDeviceRepository _repository;
    private readonly TimeProvider _time;
    private readonly ILogger<HardwareInventoryService> _logger;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private bool _detected;

    public HardwareInventoryService(IHardwareDetectionService detection, IDeviceRepository repository,
        TimeProvider time, ILogger<HardwareInventoryService> logger)
    {
        _detection = detection;
        _repository = repository;
        _time = time;
        _logger = logger;
        Current = new DeviceInventory([], time.GetUtcNow());
    }

    /// <summary>Empty until the first detection has run.</summary>
    public DeviceInventory Current { get; private set; }

    public async Task<DeviceInventory> RefreshAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await DetectAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<DeviceInventory> GetOrRefreshAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return _detected ? Current : await DetectAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<DeviceInventory> DetectAsync(CancellationToken cancellationToken)
    {
        var devices = await _detection.DetectDevicesAsync(cancellationToken).ConfigureAwait(false);
        var inventory = new DeviceInventory(devices, _time.GetUtcNow());
        try
        {
            // A failed save is only logged; the pages still get the detected devices.
            await _repository.SaveSnapshotAsync(devices, inventory.DetectedAt, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogError(exception, "Die Geräteerfassung konnte nicht gespeichert werden.");
        }

        Current = inventory;
        _detected = true;
        return inventory;
    }

    public void Dispose() => _gate.Dispose();
}
