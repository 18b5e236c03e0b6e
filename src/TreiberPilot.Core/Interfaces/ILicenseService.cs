/*
 * Holds the license state and the current lease, raises Changed with the new state, and answers
 * for each feature whether it is enabled. Loading, activation, deactivation and refresh are
 * asynchronous, and the last three each return a LicenseActionResult.
 */
using TreiberPilot.Core.Models;

namespace TreiberPilot.Core.Interfaces;

public interface ILicenseService
{
    LicenseState Current { get; }

    /// <summary>
    /// Nullable, so there may be no lease while a state still exists.
    /// </summary>
    LicenseLease? CurrentLease { get; }

    event EventHandler<LicenseState> Changed;

    bool IsEnabled(ProFeature feature);

    Task LoadAsync(CancellationToken cancellationToken);

    Task<LicenseActionResult> ActivateAsync(string licenseKey, CancellationToken cancellationToken);

    Task<LicenseActionResult> DeactivateAsync(CancellationToken cancellationToken);

    /// <summary>
    /// The force flag is passed on every call, so callers must choose it explicitly.
    /// </summary>
    Task<LicenseActionResult> RefreshAsync(bool force, CancellationToken cancellationToken);
}
