namespace TreiberPilot.Core.Services;

/// <summary>
/// Von welchen Quellen TreiberPilot selbst Treiberpakete lädt, von welchen Servern und mit
/// welcher Signatur.
/// </summary>
public static class DownloadOriginPolicy
{
    private sealed record Origin(string Source, IReadOnlyList<string> Domains, string Signer);

    /// <summary>
    /// A host belongs to a source when it equals one of its domains or is a sub-domain of one.
    /// </summary>
    private static readonly IReadOnlyList<Origin> Origins =
    [
        new("NVIDIA", ["nvidia.com"], "NVIDIA Corporation"),
    ];

    /// <summary>Whether TreiberPilot has a checked download path for the source.</summary>
    public static bool IsDownloadSource(string source) => Find(source) is not null;

    /// <summary>Only HTTPS addresses on one of the source's own domains are allowed.</summary>
    public static bool IsAllowed(string? source, Uri? uri)
    {
        var origin = Find(source);
        if (origin is null || uri is null || !uri.IsAbsoluteUri || uri.Scheme != Uri.UriSchemeHttps)
        {
            return false;
        }

        var host = uri.IdnHost.TrimEnd('.');
        return origin.Domains.Any(domain =>
            host.Equals(domain, StringComparison.OrdinalIgnoreCase)
            || host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The publisher whose signature the source's packages carry, or null when none is known.</summary>
    public static string? ExpectedSigner(string source) => Find(source)?.Signer;

    private static Origin? Find(string? source) =>
        string.IsNullOrWhiteSpace(source)
            ? null
            : Origins.FirstOrDefault(o => o.Source.Equals(source.Trim(), StringComparison.OrdinalIgnoreCase));
}
