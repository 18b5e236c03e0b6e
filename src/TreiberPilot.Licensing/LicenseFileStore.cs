using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TreiberPilot.Core.Interfaces;

namespace TreiberPilot.Licensing;

/// <summary>
/// Speichert die Aktivierung als JSON-Datei im Konfigurationsordner der App. Der Token wird mit
/// der Windows-Datenschutz-API (DPAPI) für den angemeldeten Benutzer geschützt.
/// </summary>
public sealed class LicenseFileStore : ILicenseStore
{
    /// <summary>Extra entropy, so other programs of the same user cannot unprotect the token by accident.</summary>
    private static readonly byte[] Entropy = "TreiberPilot.Lizenz"u8.ToArray();

    private readonly string _file;
    private readonly ILogger<LicenseFileStore> _logger;

    public LicenseFileStore(IAppPaths paths, ILogger<LicenseFileStore> logger)
    {
        _file = Path.Combine(paths.ConfigDirectory, "lizenz.json");
        _logger = logger;
    }

    public StoredLicense? Load()
    {
        if (!File.Exists(_file))
            return null;
        try
        {
            return JsonSerializer.Deserialize<StoredLicense>(File.ReadAllText(_file));
        }
        catch (JsonException exception)
        {
            // A damaged file reads as no licence: Pro stays locked until the key is activated again.
            _logger.LogWarning(exception, "Lizenzdatei unlesbar: {File}", _file);
            return null;
        }
    }

    public void Save(StoredLicense license)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
        // Written beside the file and moved over it, so a crash never leaves half a file.
        var temporary = _file + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(license));
        File.Move(temporary, _file, overwrite: true);
    }

    public void Delete() => File.Delete(_file);

    public string Protect(string token)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Der Token lässt sich nur unter Windows schützen.");
        return Convert.ToBase64String(
            ProtectedData.Protect(Encoding.UTF8.GetBytes(token), Entropy, DataProtectionScope.CurrentUser));
    }

    public string? Unprotect(string protectedToken)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Der Token lässt sich nur unter Windows lesen.");
        try
        {
            return Encoding.UTF8.GetString(
                ProtectedData.Unprotect(Convert.FromBase64String(protectedToken), Entropy, DataProtectionScope.CurrentUser));
        }
        catch (Exception exception) when (exception is CryptographicException or FormatException)
        {
            // Another Windows user, a copied profile or a damaged file: the token is gone, the
            // caller treats the licence as having no readable token.
            _logger.LogWarning(exception, "Aktivierungs-Token nicht lesbar.");
            return null;
        }
    }
}
