/*
 * Keeps the app's licence state in step with a stored, signed lease and a licence server.
 * Activation, deactivation, refresh and startup loading all take the same one-slot semaphore. Each
 * reads or writes the store, then publishes a state that Evaluate builds by verifying the stored
 * lease against the configured keys, a hash of this device's id and the current time. Only a
 * verified payload unlocks features. A stored lease is dropped only on a listed server rejection
 * code or a confirmed release. Current starts as Free, so it reflects the store only after
 * LoadAsync has run.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.Core.Models;

namespace TreiberPilot.Licensing;

/// <summary>
///     Verwaltet den Lizenz-Lease: Aktivieren und Prüfen, Abmelden,
///     Laden beim Start. Serverantworten werden gegen die eingebauten
///     Produktionsschlüssel geprüft, die Aktivierung ist an diesen PC
///     gebunden, und der Token wird nur geschützt gespeichert.
/// </summary>
public sealed partial class LicenseService : ILicenseService
{
    /// <summary>Gerätebezeichnung, die der Lizenzserver bei der Aktivierung erhält.</summary>
    public const string DeviceLabel = "Windows-PC";

    /// <summary>
    ///     Lease-Fehler, die belegen, dass der Server die Aktivierung verworfen hat.
    ///     Nur DIESE verwerfen den gespeicherten Lease; alles
    ///     andere (Netz, 5xx, kaputte Antwort) überschreibt ihn nie.
    /// </summary>
    private static readonly HashSet<string> RejectionCodes = new(StringComparer.Ordinal)
    {
        "invalid_activation_token", "device_mismatch", "activation_inactive",
        "device_blocked", "invalid_license_key", "license_expired",
        "license_revoked", "license_suspended", "license_pending", "license_inactive"
    };

    private readonly ILicenseApi _api;
    private readonly ILicenseStore _store;
    private readonly IAppInfo _appInfo;
    private readonly TimeProvider _time;
    private readonly ILogger<LicenseService> _logger;
    /// <summary>
    /// Key set handed to LeaseVerifier on every check, both for fresh server answers and for the
    /// stored lease in Evaluate.
    /// </summary>
    private readonly IReadOnlyDictionary<string, string> _keys;
    /// <summary>
    /// The device id is computed on first use and then reused. Lazy&lt;T&gt; built from a delegate
    /// also caches an exception, so a failing id source fails the same way on every later access.
    /// </summary>
    private readonly Lazy<string> _deviceId;
    /// <summary>
    /// One-slot gate that serialises LoadAsync, ActivateAsync, DeactivateAsync and RefreshAsync.
    /// The store, Current and _verification therefore change under one operation at a time;
    /// IsEnabled and CurrentLease read without it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Result of the last verification done by Evaluate, or null when Evaluate found no lease.
    /// RefreshAsync uses it to skip the network while the lease needs no renewal.
    /// </summary>
    private LeaseVerification? _verification;

    /// <summary>
    /// Production wiring: the device id comes from DeviceIdentity.Current and leases are checked
    /// against TrustedLicenseKeys.Production.
    /// </summary>
    public LicenseService(ILicenseApi api, ILicenseStore store, IAppInfo appInfo,
        TimeProvider time, ILogger<LicenseService> logger)
        : this(api, store, appInfo, time, logger, DeviceIdentity.Current, TrustedLicenseKeys.Production)
    {
    }

    /// <summary>
    /// Lets a caller supply its own device id source and key set instead of the production ones.
    /// </summary>
    internal LicenseService(ILicenseApi api, ILicenseStore store, IAppInfo appInfo,
        TimeProvider time, ILogger<LicenseService> logger, Func<string> deviceId,
        IReadOnlyDictionary<string, string> keys)
    {
        _api = api;
        _store = store;
        _appInfo = appInfo;
        _time = time;
        _logger = logger;
        _keys = keys;
        // Wrapping the delegate defers the device id lookup until an operation needs it, so
        // construction itself never touches it.
        _deviceId = new Lazy<string>(deviceId);
    }

    /// <summary>
    /// Free until the first Publish, which LoadAsync performs from whatever is stored.
    /// </summary>
    public LicenseState Current { get; private set; } = LicenseState.Free;

    /// <summary>
    ///     Der gespeicherte Lease, der hinter <see cref="Current" /> steht,
    ///     oder null, solange keine Lizenz aktiv ist.
    /// </summary>
    public LicenseLease? CurrentLease =>
        Current.Status == LicenseStatus.Active ? _store.Load()?.Lease : null;

    /// <summary>
    /// Raised after Current is updated. Every caller publishes inside the gate, so handlers run
    /// synchronously while it is still held.
    /// </summary>
    public event EventHandler<LicenseState>? Changed;

    /// <summary>
    /// Features come only from the published state. For Active states these are the signed
    /// payload's features; every other status built by Evaluate carries an empty set.
    /// </summary>
    public bool IsEnabled(ProFeature feature)
    {
        return Current.Has(feature);
    }

    public async Task LoadAsync(CancellationToken cancellationToken)
    {
        // Waiting under the gate keeps a load from interleaving with an activation or refresh that
        // is rewriting the store.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            Publish(Evaluate(_store.Load()));
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<LicenseActionResult> ActivateAsync(string licenseKey, CancellationToken cancellationToken)
    {
        // The key is checked before taking the gate, so a malformed key returns at once without a
        // network call.
        var key = NormalizeKey(licenseKey);
        if (key is null)
            return new LicenseActionResult(false,
                "Das ist kein gültiger Lizenzschlüssel. Er sieht so aus: " +
                "TPILOT-XXXX-XXXX-XXXX-XXXX-XXXX.");

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            string deviceId;
            try
            {
                // Only InvalidOperationException from the id source becomes a failed result with
                // its message; nothing has been sent or saved at that point.
                deviceId = _deviceId.Value;
            }
            catch (InvalidOperationException exception)
            {
                return new LicenseActionResult(false, exception.Message);
            }
            // Each request carries a fresh random value prefixed with the operation name, so no
            // two activation calls share it.
            var response = await _api.PostAsync("activation",
                new Dictionary<string, string>
                {
                    ["license_key"] = key,
                    ["device_id"] = deviceId,
                    ["device_label"] = DeviceLabel,
                    ["client_version"] = _appInfo.Version
                }, null, "act-" + Guid.NewGuid().ToString("N"), cancellationToken).ConfigureAwait(false);

            // A failed server answer leaves the store untouched and only explains the code.
            if (!response.Success)
                return new LicenseActionResult(false, Explain(response.Code));

            var token = Text(response.Data, "activation_token");
            var lease = ReadLease(response.Data);
            // The fresh lease is checked exactly as a stored one would be: with the configured
            // keys, the hash of this device's id and the current time.
            var verification = LeaseVerifier.Verify(lease, _keys, DeviceIdentity.HashDeviceId(deviceId), _time.GetUtcNow());
            // Activation demands a fully valid lease plus a token. Unlike refresh, an Expired
            // result is not saved here.
            if (token is null || !verification.IsValid)
            {
                _logger.LogWarning("Aktivierung: Antwort nicht prüfbar ({Reason})", verification.Reason);
                return new LicenseActionResult(false,
                    "Die Antwort des Lizenzservers konnte nicht geprüft werden (" + verification.Reason +
                    ") Es wurde nichts gespeichert.");
            }

            // Only the masked key is kept. The token is stored in protected form and the plan name
            // is taken from the optional "license" object.
            var stored = new StoredLicense
            {
                Lease = lease,
                ProtectedToken = _store.Protect(token),
                MaskedKey = Mask(key),
                PlanName = Text(Object(response.Data, "license"), "plan_name"),
                LastOnlineCheck = _time.GetUtcNow()
            };
            // Saving happens before publishing, so any handler reading CurrentLease sees the new
            // lease.
            _store.Save(stored);
            Publish(Evaluate(stored));
            _logger.LogInformation("Lizenz aktiviert ({Code}, Plan {Plan}).",
                response.Code, verification.Payload!.Plan);
            // "activation_reused" is still a success; it only changes the message.
            return new LicenseActionResult(true, response.Code == "activation_reused"
                ? "Die Lizenz war auf diesem PC schon aktiviert und wurde erneut bestätigt."
                : "Die Lizenz ist auf diesem PC aktiviert. Die Pro-Funktionen sind freigeschaltet.");
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<LicenseActionResult> DeactivateAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var stored = _store.Load();
            // A missing or unprotectable token means the server cannot be asked. The local copy is
            // then simply deleted and the state set to Free.
            var token = stored?.ProtectedToken is null ? null : _store.Unprotect(stored.ProtectedToken);
            if (token is null)
            {
                _store.Delete();
                Publish(LicenseState.Free);
                return new LicenseActionResult(true, "Auf diesem PC ist keine Lizenz mehr gespeichert.");
            }

            var response = await _api.PostAsync("activation/deactivate",
                new Dictionary<string, string> { ["device_id"] = _deviceId.Value },
                token, "deact-" + Guid.NewGuid().ToString("N"), cancellationToken).ConfigureAwait(false);

            // Erst bei bestätigtem Freigeben das Gerät abmelden. Alles andere
            // (Netz, 5xx, unleserliche Antwort) muss den gültigen Platz behalten.
            var released = response.Success || response.Code is "invalid_activation_token" or "device_mismatch";
            // For example, a "network_error" code leaves the stored lease and Current unchanged
            // and returns a failure.
            if (!released)
                return new LicenseActionResult(false,
                    Explain(response.Code) + " Die Lizenz bleibt auf diesem PC aktiviert.");

            // Reached on success or when the server no longer recognises this activation; either
            // way the local lease is discarded.
            _store.Delete();
            Publish(LicenseState.Free);
            _logger.LogInformation("Lizenz auf diesem PC abgemeldet ({Code}).", response.Code);
            return new LicenseActionResult(true,
                "Dieser PC ist abgemeldet. Der Geräteplatz ist frei, und du kannst den Schlüssel auf einem anderen PC aktivieren.");
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<LicenseActionResult> RefreshAsync(bool force, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var stored = _store.Load();
            var token = stored?.ProtectedToken is null ? null : _store.Unprotect(stored.ProtectedToken);
            // This also covers a stored entry whose token was cleared by an earlier rejection, so
            // a rejected licence can only be activated again.
            if (stored is null || token is null)
                return new LicenseActionResult(false, "Es ist keine Lizenz aktiviert.");

            var now = _time.GetUtcNow();

            // Without force, a cached valid verification whose RefreshAfter is still ahead skips
            // the server. For example, with RefreshAfter at 12:00 and now at 11:00 it returns
            // immediately; at 12:00 it calls the server.
            if (!force && _verification is { IsValid: true } cached &&
                cached.Payload is { } payload && now < payload.RefreshAfter)
                return new LicenseActionResult(true, "Die Lizenz ist aktuell.");

            // The request asks not to rotate the token, yet a token in the answer is still taken
            // over below.
            var response = await _api.PostAsync("license/refresh",
                new Dictionary<string, object?>
                {
                    ["device_id"] = _deviceId.Value,
                    ["rotate_token"] = false
                },
                token, "ref-" + Guid.NewGuid().ToString("N"), cancellationToken).ConfigureAwait(false);

            if (response.Success)
            {
                // A missing or malformed lease envelope makes ReadLease return null, which is
                // still passed to the verifier.
                var lease = ReadLease(response.Data);
                var verification = LeaseVerifier.Verify(lease, _keys, DeviceIdentity.HashDeviceId(_deviceId.Value), now);
                // Only Invalid discards the answer. An Expired result is still saved, and Evaluate
                // then turns it into an Expired state.
                if (verification.Result == LeaseCheck.Invalid)
                {
                    // Unprüfbare Antwort: der bisherige gültige Lease bleibt.
                    _logger.LogWarning("Erneuerung: Lease nicht prüfbar ({Reason})", verification.Reason);
                    return new LicenseActionResult(false,
                        "Die Antwort des Lizenzservers konnte nicht geprüft werden. " +
                        "Die bisherige Lizenz gilt weiter.");
                }

                // The new token is used only when the answer contains one; otherwise the stored
                // protected token is kept.
                var newToken = Text(response.Data, "activation_token");
                // "with" keeps the masked key and every other stored field. A successful refresh
                // also clears an earlier rejection text.
                var updated = stored with
                {
                    Lease = lease,
                    PlanName = Text(Object(response.Data, "license"), "plan_name") ?? stored.PlanName,
                    ProtectedToken = newToken is null ? stored.ProtectedToken : _store.Protect(newToken),
                    LastOnlineCheck = now,
                    Rejection = null
                };
                _store.Save(updated);
                Publish(Evaluate(updated));
                return new LicenseActionResult(true, "Die Lizenz wurde online bestätigt.");
            }

            // Nur ein klares Ablehnen des Servers verwirft einen gespeicherten
            // Lease. Netzausfall, 5xx oder eine kaputte Antwort dürfen nie als
            // Ablehnung gelten - der gültige Lease bleibt im Speicher.
            if (RejectionCodes.Contains(response.Code))
            {
                var rejection = Explain(response.Code);
                // Clearing lease and token while keeping the rejection text lets Evaluate report
                // Invalid instead of Free, and makes DeactivateAsync and RefreshAsync treat the
                // licence as no longer stored.
                var rejected = stored with { Lease = null, ProtectedToken = null, Rejection = rejection };
                _store.Save(rejected);
                Publish(Evaluate(rejected));
                _logger.LogWarning("Lizenz vom Server abgewiesen: {Code}", response.Code);
                return new LicenseActionResult(false, rejection);
            }

            // For non-rejection failures, the message says how long the licence still works
            // offline when the current state carries a lease expiry.
            var offline = Current.LeaseExpires is { } expires
                ? " Ohne Internet gilt die Lizenz noch bis " + Format(expires) + "."
                : "";
            return new LicenseActionResult(false, Explain(response.Code) + offline);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    ///     Nur Groß-/Kleinschreibung und Leerraum werden geglättet. Ein abweichendes
    ///     Format ergibt null.
    /// </summary>
    public static string? NormalizeKey(string? input)
    {
        // Null, empty or whitespace-only input yields null without the regex.
        if (string.IsNullOrWhiteSpace(input))
            return null;

        // Leerraum um den Schlüssel und im Innern wird vor der Prüfung entfernt.
        var normalized = new string(input.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();
        // Length is capped at 64 before matching. For example, " tpilot-abcd-1234 " becomes
        // "TPILOT-ABCD-1234": a six-character first group and two four-character groups, so it
        // matches. "AB-CDEF-GHIJ" fails because the first group has only two characters.
        return normalized.Length <= 64 && KeyPattern().IsMatch(normalized)
            ? normalized
            : null;
    }

    /// <summary>Nur zur Anzeige - gespeichert wird ausschließlich diese gekürzte Form.</summary>
    public static string Mask(string key)
    {
        // The prefix is at most six characters and never reaches into the last four.
        // "TPILOT-ABCD-1234" (16 characters) gives "TPILOT-…-1234", "ABCDEF" gives "AB-…-CDEF",
        // and a key of four characters or fewer gives "…" alone.
        return key.Length > 4
            ? key[..Math.Min(6, key.Length - 4)] + "-…-" + key[^4..]
            : "…";
    }

    /// <summary>Übersetzt einen Serverfehlercode in eine verständliche Meldung.</summary>
    public static string Explain(string code)
    {
        // Unknown codes fall through to a generic message that quotes the raw code. Several codes
        // explained here, such as "activation_limit_reached", are not rejection codes, so
        // RefreshAsync keeps the lease on them.
        return code switch
        {
            "invalid_license_key" => "Dieser Lizenzschlüssel ist unbekannt oder gehört nicht zu TreiberPilot.",
            "activation_limit_reached" => "Alle Geräteplätze dieser Lizenz sind belegt. " +
                                          "Melde zuerst einen anderen PC ab – in TreiberPilot oder im " +
                                          "Kundenportal auf kundenkonto.example.",
            "device_change_limit_reached" =>
                "Diese Lizenz wurde zuletzt zu oft auf einen anderen PC übertragen. " +
                "Versuche es später erneut oder wende dich an den Support.",
            "license_expired" => "Die Lizenz ist abgelaufen. Du kannst sie auf " +
                                 "kundenkonto.example verlängern.",
            "license_revoked" => "Die Lizenz wurde widerrufen.",
            "license_suspended" => "Die Lizenz ist vorübergehend gesperrt.",
            "license_pending" => "Die Lizenz ist noch nicht freigegeben, zum Beispiel weil die Zahlung noch nicht bestätigt ist.",
            "license_inactive" => "Die Lizenz ist nicht aktiv.",
            "device_blocked" => "Dieser PC ist für diese Lizenz gesperrt.",
            "activation_inactive" or "invalid_activation_token" or "device_mismatch" =>
                "Die Aktivierung auf diesem PC ist nicht mehr gültig. Bitte aktiviere deinen Lizenzschlüssel erneut.",
            "rate_limited" => "Zu viele Anfragen in kurzer Zeit. Bitte versuche es in einer Minute erneut.",
            "invalid_timestamp" => "Die Uhrzeit dieses PCs weicht zu stark ab. Stelle die Uhr richtig (automatisch " +
                                   "synchronisieren) und versuche es erneut.",
            "client_required" or "client_invalid" =>
                "Der Lizenzserver nimmt diese TreiberPilot-Version nicht an. " +
                "Bitte aktualisiere TreiberPilot.",
            "network_error" => "Der Lizenzserver ist nicht erreichbar. Prüfe die Internetverbindung.",
            "server_error" => "Der Lizenzserver hat einen Fehler gemeldet. Bitte versuche es später erneut.",
            _ => "Der Lizenzserver hat die Anfrage abgelehnt (Code „" + code + "“)."
        };
    }

    /// <summary>
    ///     Leitet den Zustand aus dem gespeicherten Lease ab. Gespeichert ist der
    ///     signierte Lease, geprüft wird er erst beim Auswerten; die Pro-Funktionen
    ///     kommen nur aus dem signierten Payload.
    /// </summary>
    private LicenseState Evaluate(StoredLicense? stored)
    {
        // The cache is cleared first, so a missing lease or a failed check never leaves an older
        // valid verification for RefreshAsync to trust.
        _verification = null;
        if (stored is null)
            return LicenseState.Free;

        // Liegt ohne Lease ein Ablehnungsgrund vor, bleiben die Pro-Funktionen gesperrt.
        if (stored.Lease is null)
        {
            // No lease and no rejection text means nothing usable was stored, which is reported as
            // Free rather than Invalid.
            if (stored.Rejection is null)
                return LicenseState.Free;
            return new LicenseState(LicenseStatus.Invalid, "Lizenz nicht mehr gültig",
                stored.Rejection + " Die Pro-Funktionen sind gesperrt; alles andere bleibt kostenlos nutzbar.",
                stored.PlanName, null, null, null, stored.LastOnlineCheck, stored.MaskedKey,
                new HashSet<string>());
        }

        // The stored lease is re-verified on every evaluation, so a lease that was valid when
        // saved can turn Expired later simply because time passed.
        LeaseVerification verification;
        try
        {
            verification = LeaseVerifier.Verify(stored.Lease, _keys, DeviceIdentity.HashDeviceId(_deviceId.Value), _time.GetUtcNow());
        }
        catch (InvalidOperationException exception)
        {
            // A failing device id lookup turns into an Invalid result with the exception message
            // instead of escaping from LoadAsync or the other callers.
            verification = new LeaseVerification(LeaseCheck.Invalid, null, exception.Message);
        }

        _verification = verification;
        var payload = verification.Payload;
        // Only the exact string "trial" switches the titles and messages to the trial wording.
        var isTrial = payload?.LicenseType == "trial";
        switch (verification.Result)
        {
            case LeaseCheck.Valid:
            {
                // A payload without a licence end date is shown as unlimited. The offline deadline
                // comes from the payload's Expires value.
                var term = payload!.LicenseExpires is { } exp
                    ? " · gültig bis " + Format(exp)
                    : " · unbefristet";
                return new LicenseState(LicenseStatus.Active,
                    isTrial ? "TreiberPilot Pro – Testversion" : "TreiberPilot Pro ist aktiv",
                    (stored.PlanName ?? payload.Plan) + term +
                    ". Ohne Internet gilt die Lizenz bis " + Format(payload.Expires) +
                    "; TreiberPilot bestätigt sie automatisch online.",
                    stored.PlanName ?? payload.Plan, payload.LicenseType, payload.LicenseExpires,
                    payload.Expires, stored.LastOnlineCheck, stored.MaskedKey, payload.Features);
            }
            // This case applies when the licence term itself has ended. If LicenseExpires is null,
            // or still in the future while the verifier reports Expired, the next case applies
            // instead.
            case LeaseCheck.Expired when payload?.LicenseExpires is { } ended && ended <= _time.GetUtcNow():
                // Ablauf = Übergang, kein Widerruf: nur die Pro-Funktionen gesperrt,
                // alles andere bleibt kostenlos nutzbar.
                return new LicenseState(LicenseStatus.Expired,
                    isTrial ? "Testversion abgelaufen" : "Lizenz abgelaufen",
                    (isTrial ? "Die Testversion ist am " : "Die Lizenz ist am ") + Format(ended) +
                    " abgelaufen. Die Pro-Funktionen sind gesperrt; Scan, Backup, " +
                    "Wiederherstellung, Rückgängig und Diagnose bleiben frei.",
                    stored.PlanName ?? payload.Plan, payload.LicenseType, payload.LicenseExpires,
                    payload.Expires, stored.LastOnlineCheck, stored.MaskedKey, new HashSet<string>());
            // Here only the lease's offline window has run out. The stored lease stays, so a later
            // successful refresh restores Active.
            case LeaseCheck.Expired:
                // Offline-Frist des Lease abgelaufen: Pro gesperrt, Schlüssel
                // und Lease bleiben für die nächste Online-Bestätigung erhalten.
                return new LicenseState(LicenseStatus.Expired, "Lizenz muss online bestätigt werden",
                    "TreiberPilot konnte die Lizenz seit " +
                    (stored.LastOnlineCheck is { } lastCheck ? Format(lastCheck) : "längerer Zeit") +
                    " nicht online bestätigen. Verbinde den PC mit dem Internet und wähle " +
                    "„Jetzt prüfen“. Bis dahin sind die Pro-Funktionen gesperrt.",
                    stored.PlanName ?? payload.Plan, payload.LicenseType, payload.LicenseExpires,
                    payload.Expires, stored.LastOnlineCheck, stored.MaskedKey, new HashSet<string>());
            // Every other verification result lands here, with no expiry dates and no features.
            default:
                return new LicenseState(LicenseStatus.Invalid, "Lizenz ungültig",
                    verification.Reason + " Die Pro-Funktionen sind gesperrt.",
                    stored.PlanName, payload?.LicenseType, null, null,
                    stored.LastOnlineCheck, stored.MaskedKey, new HashSet<string>());
        }
    }

    private void Publish(LicenseState state)
    {
        // Current is set before handlers run, so a handler reading Current or IsEnabled sees the
        // new state.
        Current = state;
        Changed?.Invoke(this, state);
    }

    /// <summary>
    ///     Nur ein wohlgeformter Lease-Umschlag zählt.
    /// </summary>
    private static LicenseLease? ReadLease(JsonElement? data)
    {
        // The envelope must be a JSON object under "lease". Any missing or non-string required
        // field makes the whole lease null, while "expires_at" is optional.
        var lease = Object(data, "lease");
        // Format, Algorithmus, Schlüssel-ID, Payload und Signatur sind Pflicht.
        if (lease is not { } l ||
            Text(l, "format") is not { } format ||
            Text(l, "alg") is not { } algorithm ||
            Text(l, "kid") is not { } keyId ||
            Text(l, "payload") is not { } payload ||
            Text(l, "signature") is not { } signature)
            return null;

        return new LicenseLease(format, algorithm, keyId, payload, signature, Text(l, "expires_at"));
    }

    /// <summary>
    /// This returns null unless the parent is an object and the property exists with an object
    /// value.
    /// </summary>
    private static JsonElement? Object(JsonElement? parent, string name)
    {
        return parent is { ValueKind: JsonValueKind.Object } p && p.TryGetProperty(name, out var value) &&
               value.ValueKind == JsonValueKind.Object
            ? value
            : null;
    }

    /// <summary>
    /// Numbers, booleans and JSON null all yield null, just like a missing property.
    /// </summary>
    private static string? Text(JsonElement? parent, string name)
    {
        return parent is { ValueKind: JsonValueKind.Object } p && p.TryGetProperty(name, out var value) &&
               value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
    }

    /// <summary>
    /// The time is converted to the local time zone before formatting, so the day shown follows
    /// this PC's clock. The format is day, month and four-digit year separated by dots.
    /// </summary>
    private static string Format(DateTimeOffset value)
    {
        // Feste deutsche Kultur, damit das Datum unabhängig von der
        // eingestellten Windows-Kultur gleich erscheint.
        return value.ToLocalTime().ToString("dd.MM.yyyy", System.Globalization.CultureInfo.GetCultureInfo("de-DE"));
    }

    /// <summary>
    /// Anchored pattern: a first group of 3 to 10 upper-case letters or digits, then 2 to 10
    /// further groups of 3 to 8, each preceded by a hyphen.
    /// </summary>
    [GeneratedRegex(@"^[A-Z0-9]{3,10}(-[A-Z0-9]{3,8}){2,10}$", RegexOptions.CultureInvariant)]
    private static partial Regex KeyPattern();
}
