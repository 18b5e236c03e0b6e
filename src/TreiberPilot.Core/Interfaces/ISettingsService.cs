using TreiberPilot.Core.Models;

namespace TreiberPilot.Core.Interfaces;

public interface ISettingsService
{
    Task<AppSettings> LoadAsync(CancellationToken cancellationToken);

    /// <exception cref="TreiberPilot.Core.Exceptions.SettingsValidationException">Der Wert liegt außerhalb des von ihm genannten Bereichs.</exception>
    Task SaveAsync(AppSettings settings, CancellationToken cancellationToken);

    /// <summary>
    /// Carries the settings as saved.
    /// </summary>
    event EventHandler<AppSettings> SettingsChanged;
}
