using System.Text.Json;
using NSec.Cryptography;
using TreiberPilot.Core.Models;

namespace TreiberPilot.Licensing;

/// <summary>
/// Ergebnis einer Lizenzprüfung gegen die gespeicherte Bestätigung.
/// Detailtext ist deutsch und darf dem Benutzer angezeigt werden.
/// </summary>
public sealed record LeaseVerification(LeaseCheck Result, LeasePayload? Payload, string Reason)
{
    /// <summary>Nur ein gültiges Ergebnis gibt die Lizenz frei — also eine gültige Signatur für diesen PC.</summary>
    public bool IsValid => Result == LeaseCheck.Valid;
}

/// <summary>
/// Signaturprüfung der ausgelieferten Lizenz samt Richtigkeit für diesen PC.
///
/// Drei unabhängige Dinge werden geprüft:
///  1. ist die Lizenz mit einem KNOWN KEY signiert (und nicht manipuliert)?
///  2. gilt sie für genau diesen PC?
///  3. ist sie aktiv, nicht abgelaufen?
/// </summary>
public static class LeaseVerifier
{
    /// <summary>
    /// Envelope values are compared ordinally, so any other spelling or casing is rejected as
    /// unsupported.
    /// </summary>
    public const string Format = "LA-LEASE-1";
    public const string Algorithm = "Ed25519";
    public const string Product = "treiberpilot";

    /// <summary>Toleranz für nachgehende PC-Uhren, sonst wirkt eine frisch ausgestellte Lizenz wie aus der „Zukunft".</summary>
    public static readonly TimeSpan ClockTolerance = TimeSpan.FromMinutes(5);

    /// <param name="deviceHash">SHA-256 der Maschinenkennung dieses PCs (siehe DeviceIdentity.ComputeDeviceId).</param>
    public static LeaseVerification Verify(
        LicenseLease? lease,
        IReadOnlyDictionary<string, string> trustedKeys,
        string deviceHash,
        DateTimeOffset now)
    {
        // A missing key table is a caller error and throws; a missing lease is a normal state and
        // returns Invalid.
        ArgumentNullException.ThrowIfNull(trustedKeys);
        if (lease is null)
            return Invalid("Es ist keine Lizenz gespeichert.");

        // 1. Schlüssel und Format
        if (!string.Equals(lease.Format, Format, StringComparison.Ordinal)
            || !string.Equals(lease.Alg, Algorithm, StringComparison.Ordinal))
            return Invalid("Das Lizenzformat wird nicht unterstützt.");
        // Null is checked first because a dictionary lookup with a null key throws.
        if (lease.Kid is null || !trustedKeys.TryGetValue(lease.Kid, out string? publicKeyB64))
            return Invalid("Die Lizenz ist mit einem unbekannten Schlüssel signiert.");

        // Kaputte oder fehlende Base64-Daten sollen keine Ausnahme auslösen,
        // sondern „Lizenz beschädigt" liefern.
        byte[] payloadBytes, signature, publicKeyBytes;
        Ed25519 algorithm;
        PublicKey? publicKey;
        try
        {
            // A null Payload or Signature throws ArgumentNullException, and a bad length or
            // character throws FormatException; both end as corrupt.
            payloadBytes = Base64Url(lease.Payload);
            signature = Base64Url(lease.Signature);
            publicKeyBytes = Convert.FromBase64String(publicKeyB64);
        }
        catch (Exception ex) when (ex is FormatException or ArgumentNullException)
        {
            return Invalid("Die Lizenz ist beschädigt.");
        }

        // 2. Signaturprüfung
        algorithm = SignatureAlgorithm.Ed25519;
        // A key that cannot be imported fails like a bad signature. The payload is parsed only
        // after its signature verifies.
        if (signature.Length != algorithm.SignatureSize
            || !PublicKey.TryImport(algorithm, publicKeyBytes, KeyBlobFormat.RawPublicKey, out publicKey)
            || publicKey is null
            || !algorithm.Verify(publicKey, payloadBytes, signature))
        {
            return Invalid("Die Signatur der Lizenz ist ungültig.");
        }

        // 3. Inhalt
        LeasePayload payload;
        try
        {
            // Missing properties throw KeyNotFoundException and wrong JSON kinds throw
            // InvalidOperationException. A bad version, nulls or int overflow throw
            // FormatException.
            payload = Parse(payloadBytes);
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            return Invalid("Der Inhalt der Lizenz ist unvollständig.");
        }

        // The envelope Kid sits outside the signature, so it must equal the signed Kid.
        if (!string.Equals(payload.Kid, lease.Kid, StringComparison.Ordinal))
            return Invalid("Die Schlüsselkennung der Lizenz passt nicht.", payload);
        if (!string.Equals(payload.Product, Product, StringComparison.Ordinal))
            return Invalid("Die Lizenz gehört zu einem anderen Produkt.", payload);
        // Case-insensitive, so an upper-case hex hash still matches.
        if (!string.Equals(payload.Device, deviceHash, StringComparison.OrdinalIgnoreCase))
            return Invalid("Die Lizenz wurde für einen anderen PC ausgestellt.", payload);
        // IssuedAt liegt in der Zukunft, heisst: diese PC-Uhr geht nach.
        if (payload.IssuedAt > now + ClockTolerance)
            return Invalid("Die Uhr dieses PCs geht nach (die Lizenz wurde laut Uhr in der Zukunft ausgestellt). Stelle die Uhrzeit richtig.", payload);
        // Only exactly "active" passes, so different casing is rejected too.
        if (!string.Equals(payload.Status, "active", StringComparison.Ordinal))
            return Invalid($"Die Lizenz ist nicht aktiv (Status „{payload.Status}“).", payload);
        // A missing license_exp means no license end. This is checked before the lease expiry so
        // an ended license is reported as such. A time equal to now already counts as expired.
        if (payload.LicenseExpires is { } licenseExpires && licenseExpires <= now)
            return new LeaseVerification(LeaseCheck.Expired, payload, "Die Lizenz ist abgelaufen.");

        // Das eingestellte Lease-Ablaufdatum eher als „keine Verbindung seit ..." darstellen:
        // die Lizenz ist nicht widerrufen, sie wurde nur zu lange nicht bestätigt.
        if (payload.Expires <= now)
            return new LeaseVerification(LeaseCheck.Expired, payload, "Die Lizenz wurde zu lange nicht online bestätigt.");

        return new LeaseVerification(LeaseCheck.Valid, payload, "Gültig.");
    }

    // --- internes ---------------------------------------------------------

    /// <summary>Dekodiert Base64url und ergänzt dabei fehlendes Padding ("=").</summary>
    public static byte[] Base64Url(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        string padded = text.Replace('-', '+').Replace('_', '/');
        // Padding restores a multiple of four: a 6-character input gets "==" and a 7-character one
        // "=". A remainder of 1 is never valid Base64.
        switch (padded.Length % 4)
        {
            case 2: padded += "=="; break;
            case 3: padded += "="; break;
            case 1: throw new FormatException("Ungültige Länge.");
        }
        return Convert.FromBase64String(padded);
    }

    private static LeasePayload Parse(byte[] bytes)
    {
        using JsonDocument doc = JsonDocument.Parse(bytes);
        var root = doc.RootElement;
        // Only schema version 1 is accepted; a missing "v" throws KeyNotFoundException.
        if (root.GetProperty("v").GetInt32() != 1)
            throw new FormatException("Unbekannte Schema-Version.");

        // Only features set to JSON true are enabled. A missing or non-object "features" leaves
        // the set empty.
        var features = new HashSet<string>(StringComparer.Ordinal);
        if (root.TryGetProperty("features", out JsonElement fe) && fe.ValueKind == JsonValueKind.Object)
            foreach (JsonProperty prop in fe.EnumerateObject())
                if (prop.Value.ValueKind == JsonValueKind.True) features.Add(prop.Name);

        // If license_exp is absent or not a number, there is no license end. If max_activations is
        // absent or not a number, it is 0.
        return new LeasePayload(
            LeaseId: Text(root, "lease_id"),
            Kid: Text(root, "kid"),
            LicenseId: Text(root, "license_id"),
            Product: Text(root, "product"),
            Plan: Text(root, "plan"),
            LicenseType: Text(root, "license_type"),
            ActivationId: Text(root, "activation_id"),
            Device: Text(root, "device"),
            IssuedAt: Unix(root, "iat"),
            RefreshAfter: Unix(root, "refresh_after"),
            Expires: Unix(root, "exp"),
            LicenseExpires: root.TryGetProperty("license_exp", out JsonElement le) && le.ValueKind == JsonValueKind.Number
                ? DateTimeOffset.FromUnixTimeSeconds(le.GetInt64())
                : null,
            Status: Text(root, "status"),
            Features: features,
            MaxActivations: root.TryGetProperty("max_activations", out JsonElement ma) && ma.ValueKind == JsonValueKind.Number
                ? ma.GetInt32()
                : 0);
    }

    private static string Text(JsonElement root, string name)
        => root.GetProperty(name).GetString() ?? throw new FormatException(name);

    private static DateTimeOffset Unix(JsonElement root, string name)
        => DateTimeOffset.FromUnixTimeSeconds(root.GetProperty(name).GetInt64());

    private static LeaseVerification Invalid(string reason, LeasePayload? payload = null)
        => new(LeaseCheck.Invalid, payload, reason);
}
