// Stands in for the licence server (aktivierung.example) that the ILicenseApi HTTP client of
// src/TreiberPilot.Licensing (LicenseApiClient) calls. A loopback HTTP server on 127.0.0.1 with a
// free port; point the client at it with the setting LicenseServerOptions.Address = Address.
// It has issued no licence key and no activation token, so it refuses every request: an
// activation with invalid_license_key, a refresh or deactivation with invalid_activation_token.
using System.Net;
using System.Text;

namespace TreiberPilot.Stubs;

public sealed class LicenseServerStandIn : LoopbackServer
{
    protected override (int Status, string ContentType, byte[] Body) Answer(HttpListenerRequest request)
    {
        var (status, code) = Refuse(request);
        return (status, "application/json; charset=utf-8", Encoding.UTF8.GetBytes($$"""{"success":false,"code":"{{code}}"}"""));
    }

    private static (int Status, string Code) Refuse(HttpListenerRequest request)
    {
        if (request.HttpMethod != "POST")
            return (405, "method_not_allowed");
        return request.Url?.AbsolutePath switch
        {
            // No key was ever issued here, so every key is unknown.
            "/activation" => (422, "invalid_license_key"),
            // No activation exists here, so no bearer token (or none at all) is valid.
            "/license/refresh" or "/activation/deactivate" => (401, "invalid_activation_token"),
            _ => (404, "not_found"),
        };
    }
}
