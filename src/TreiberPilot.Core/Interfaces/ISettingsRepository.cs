/*
 * Settings stored as string keys with string values, read all at once or one key at a time; a
 * single read may return null.
 */
namespace TreiberPilot.Core.Interfaces;

public interface ISettingsRepository
{
    Task<IReadOnlyDictionary<string, string>> GetAllAsync(CancellationToken cancellationToken);

    Task<string?> GetAsync(string key, CancellationToken cancellationToken);

    /// <summary>
    /// Writes several keys in one call; the values are nullable, so null is a distinct input.
    /// </summary>
    Task SetManyAsync(IReadOnlyDictionary<string, string?> values, CancellationToken cancellationToken);
}
