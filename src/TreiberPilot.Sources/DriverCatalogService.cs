/*
 * Flattens the driver candidates from all online source results into catalog entries, stamps them
 * all with one shared time and hands them to the repository in a single save.
 */
using Microsoft.Extensions.Logging;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.Core.Models;

namespace TreiberPilot.Sources;

/// <summary>Merkt sich jeden Treiber, den eine Online-Quelle genannt hat, im Treiberkatalog.</summary>
public sealed class DriverCatalogService : IDriverCatalogService
{
    private readonly IDriverCatalogRepository _repository;
    private readonly TimeProvider _time;
    private readonly ILogger<DriverCatalogService> _logger;

    public DriverCatalogService(IDriverCatalogRepository repository, TimeProvider time, ILogger<DriverCatalogService> logger)
    {
        _repository = repository;
        _time = time;
        _logger = logger;
    }

    /// <summary>A catalog that cannot be written is only logged; the scan goes on without it.</summary>
    public async Task RecordAsync(IReadOnlyList<DriverSourceResult> results, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(results);
        var now = _time.GetUtcNow();
        // Candidates without a version or hardware ID are dropped; an empty result list still
        // leads to one save call with no entries.
        var entries = results
            .SelectMany(r => r.CandidatesByDevice.Values.SelectMany(c => c))
            .Where(c => c.Version.Length > 0 && c.HardwareId.Length > 0)
            .Select(c => CatalogEntry.From(c, now))
            .ToList();
        try
        {
            await _repository.SaveAsync(entries, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Cancellation is left out of the filter so it still ends the scan; every other save
            // error is logged and swallowed here.
            _logger.LogWarning(exception, "Treiberkatalog konnte nicht gespeichert werden.");
        }
    }
}
