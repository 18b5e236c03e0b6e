/*
 * Gathers system information asynchronously into one SystemInformation object.
 */
using TreiberPilot.Core.Models;

namespace TreiberPilot.Core.Interfaces;

public interface ISystemInformationService
{
    Task<SystemInformation> GetSystemInformationAsync(CancellationToken cancellationToken);
}
