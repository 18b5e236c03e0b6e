/*
 * Matching works in two parts with different scopes: PrepareAsync takes the whole device list and
 * yields a MatchingPreparation, and FindCandidatesAsync works on one device at a time.
 */
using TreiberPilot.Core.Models;

namespace TreiberPilot.Core.Interfaces;

public interface IDriverMatchingService
{
    Task<MatchingPreparation> PrepareAsync(
        IReadOnlyList<HardwareDevice> devices,
        IProgress<string>? status,
        CancellationToken cancellationToken);

    Task<IReadOnlyList<DriverCandidate>> FindCandidatesAsync(HardwareDevice device, CancellationToken cancellationToken);
}
