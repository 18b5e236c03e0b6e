/*
 * Fetches gaming-related information asynchronously as one GamingInfo object.
 */
using TreiberPilot.Core.Models;

namespace TreiberPilot.Core.Interfaces;

public interface IGamingInfoService
{
    Task<GamingInfo> GetAsync(CancellationToken cancellationToken);
}
