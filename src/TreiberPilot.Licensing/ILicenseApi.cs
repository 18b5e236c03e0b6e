using System.Text.Json;

namespace TreiberPilot.Licensing;

/// <summary>Der Lizenzserver, wie <see cref="LicenseService" /> ihn aufruft.</summary>
public interface ILicenseApi
{
    /// <summary>
    /// Posts <paramref name="body" /> as JSON to <paramref name="path" />. Never throws for network
    /// or server failures: those come back as the codes network_error and server_error. Only a
    /// cancelled <paramref name="cancellationToken" /> ends the call with an exception.
    /// </summary>
    Task<LicenseApiResponse> PostAsync(string path, object body, string? activationToken, string idempotencyKey,
        CancellationToken cancellationToken);
}

/// <summary>
/// Answer of the licence server. <see cref="Code" /> names the outcome (for example
/// invalid_license_key); <see cref="Data" /> is the server's data object, if it sent one.
/// </summary>
public sealed record LicenseApiResponse(bool Success, string Code, JsonElement? Data);
