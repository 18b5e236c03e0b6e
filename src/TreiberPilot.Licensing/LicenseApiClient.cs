using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace TreiberPilot.Licensing;

/// <summary>
/// HTTP-Client des Lizenzservers. Jeder Aufruf ist ein POST mit JSON; die Antwort ist ein
/// JSON-Objekt <c>{"success": bool, "code": string, "data": {…}}</c>. Netzfehler und
/// Serverfehler werden zu den Codes network_error und server_error, nie zu einer Ablehnung.
/// </summary>
public sealed class LicenseApiClient : ILicenseApi, IDisposable
{
    private const string NetworkError = "network_error";
    private const string ServerError = "server_error";

    private readonly HttpClient _http;
    private readonly Uri _server;
    private readonly ILogger<LicenseApiClient> _logger;

    public LicenseApiClient(IOptions<LicenseServerOptions> options, ILogger<LicenseApiClient> logger)
    {
        var address = options.Value.Address;
        // The bearer token must not travel in clear text to another machine.
        if (!address.IsAbsoluteUri ||
            !(address.Scheme == Uri.UriSchemeHttps || (address.Scheme == Uri.UriSchemeHttp && address.IsLoopback)))
            throw new InvalidOperationException(
                "Die Adresse des Lizenzservers muss mit https:// beginnen: " + address);

        // A trailing slash keeps the last path segment of the base when the call paths are resolved.
        _server = address.AbsoluteUri.EndsWith('/') ? address : new Uri(address.AbsoluteUri + "/");
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(30), MaxResponseContentBufferSize = 1024 * 1024 };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("TreiberPilot");
        _logger = logger;
    }

    public async Task<LicenseApiResponse> PostAsync(string path, object body, string? activationToken,
        string idempotencyKey, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_server, path))
        {
            Content = JsonContent.Create(body, body.GetType()),
        };
        if (activationToken is not null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", activationToken);
        request.Headers.Add("Idempotency-Key", idempotencyKey);

        string text;
        int status;
        try
        {
            using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            status = (int)response.StatusCode;
            text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (HttpRequestException exception)
        {
            _logger.LogWarning(exception, "Lizenzserver nicht erreichbar ({Path}).", path);
            return new LicenseApiResponse(false, NetworkError, null);
        }
        // HttpClient reports its own timeout as a cancellation; only the caller's token cancels.
        catch (TaskCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            _logger.LogWarning(exception, "Lizenzserver antwortet nicht ({Path}).", path);
            return new LicenseApiResponse(false, NetworkError, null);
        }

        if (status >= 500)
        {
            _logger.LogWarning("Lizenzserver meldet HTTP {Status} ({Path}).", status, path);
            return new LicenseApiResponse(false, ServerError, null);
        }

        return Read(text, status is >= 200 and < 300) ?? Unreadable(status, path);
    }

    public void Dispose() => _http.Dispose();

    /// <summary>
    /// Success needs both a 2xx status and "success": true. An answer without a code string, or
    /// a failure without one, is unreadable (null).
    /// </summary>
    private static LicenseApiResponse? Read(string text, bool ok)
    {
        try
        {
            using var document = JsonDocument.Parse(text);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("code", out var code) || code.ValueKind != JsonValueKind.String)
                return null;

            var success = ok && root.TryGetProperty("success", out var flag) && flag.ValueKind == JsonValueKind.True;
            // Clone, because the element must outlive the disposed document.
            JsonElement? data = root.TryGetProperty("data", out var value) ? value.Clone() : null;
            return new LicenseApiResponse(success, code.GetString()!, data);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private LicenseApiResponse Unreadable(int status, string path)
    {
        _logger.LogWarning("Lizenzserver: unlesbare Antwort, HTTP {Status} ({Path}).", status, path);
        return new LicenseApiResponse(false, ServerError, null);
    }
}
