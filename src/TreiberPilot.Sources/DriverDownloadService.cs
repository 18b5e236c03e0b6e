/*
 * Downloads a driver package for a device and releases it only after it passes a security check. A
 * candidate is first screened against its source and address, and downloads then run one at a time
 * behind a single-permit semaphore. The file is streamed into a per-candidate work folder under
 * the temp directory as a ".part" file that can be resumed with a Range request, and each redirect
 * is checked against the origin policy. The finished package goes to the security service. Only a
 * trusted result moves the work folder into the downloads directory and rewrites its paths; every
 * outcome is recorded in the optional repository.
 */
using System.Net;
using System.Net.Http.Headers;
using TreiberPilot.Core.Enums;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.Core.Models;
using TreiberPilot.Core.Services;
using Microsoft.Extensions.Logging;

namespace TreiberPilot.Sources;

/// <summary>
/// Lädt Treiberpakete vom jeweiligen Anbieter – aber nur dann, wenn Quelle und
/// Adresse zugelassen sind (siehe <see cref="GetUnavailableReason"/>) – in den
/// Programmbereich, mit Fortsetzen nach Abbruch, und verifiziert jedes Paket
/// (Signatur, Katalog, Gerätezuordnung), bevor es freigegeben wird. Ein Paket,
/// das die Prüfung nicht besteht, wird nie freigegeben.
/// </summary>
public sealed class DriverDownloadService : IDriverDownloadService, IDisposable
{
    /// <summary>
    /// The redirect counter starts at 0, so up to five redirects are followed and a sixth redirect
    /// response throws; a 416 retry continues the same loop and also advances this counter.
    /// </summary>
    private const int MaxRedirects = 5;

    private readonly HttpClient _http;
    private readonly IAppPaths _paths;
    private readonly IDriverSecurityService _security;
    private readonly IDownloadRepository? _repository;
    private readonly ILogger<DriverDownloadService> _logger;
    private readonly TimeSpan _idleTimeout;
    private readonly long _maxBytes;
    /// <summary>
    /// DownloadAsync and DeletePackagesAsync both take this single permit, so only one download
    /// runs at a time and deletion cannot remove folders while a download is writing to them;
    /// GetStorageInfo does not take it.
    /// </summary>
    private readonly SemaphoreSlim _queue = new(1, 1);

    /// <summary>
    /// Automatic redirects are off so every hop returns to DownloadFileAsync, where it is checked
    /// against the origin policy. Decompression is off so Content-Length, the Range offset and the
    /// bytes on disk all count the same raw bytes.
    /// </summary>
    public DriverDownloadService(
        IAppPaths paths,
        IDriverSecurityService security,
        ILogger<DriverDownloadService> logger,
        IDownloadRepository? repository = null)
        : this(new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.None,
        }, paths, security, logger, repository)
    {
    }

    /// <param name="handler">Übertragungsweg der Anfragen – im Test eine Attrappe, die keine echte Verbindung braucht.</param>
    /// <param name="idleTimeout">Wie lange ohne Antwort oder empfangene Daten gewartet wird, bevor der Empfang als unterbrochen gilt (Standard: 60 Sekunden).</param>
    public DriverDownloadService(
        HttpMessageHandler handler,
        IAppPaths paths,
        IDriverSecurityService security,
        ILogger<DriverDownloadService> logger,
        IDownloadRepository? repository = null,
        TimeSpan? idleTimeout = null,
        long? maxBytes = null)
    {
        // Kein Gesamt-Timeout: ein großes Paket braucht auf einer langsamen
        // Leitung länger als jede Schätzung. Stillstand erkennt die Wartezeit
        // je Empfangsschritt; ein abgerissenes Stück wird beim nächsten Versuch fortgesetzt.
        _http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("TreiberPilot");
        _paths = paths;
        _security = security;
        _repository = repository;
        _logger = logger;
        // Without a value the limit is 3 × 1024³ = 3,221,225,472 bytes; the 3L literal keeps the
        // product in long, since it exceeds int.MaxValue (2,147,483,647).
        _idleTimeout = idleTimeout ?? TimeSpan.FromSeconds(60);
        _maxBytes = maxBytes ?? 3L * 1024 * 1024 * 1024;
    }

    /// <summary>
    /// Returns null when the candidate can be downloaded, otherwise a user-facing reason. The
    /// checks run in a fixed order: already local, Windows Update, known download source, address
    /// present, address allowed. The Windows Update test comes before IsDownloadSource so that
    /// source gets its own message.
    /// </summary>
    public string? GetUnavailableReason(DriverCandidate candidate)
    {
        ArgumentNullException.ThrowIfNull(candidate);

        if (candidate.IsLocal)
        {
            return "Der Treiber liegt bereits auf diesem PC im Windows-Treiberspeicher – ein Download ist nicht nötig.";
        }

        // Windows Update lädt sein Paket selbst – Adresse oder nicht.
        if (candidate.Source.Equals(DriverCandidate.WindowsUpdateSource, StringComparison.OrdinalIgnoreCase))
        {
            return candidate.InstallsViaWindowsUpdate
                ? "Kein Download nötig – Windows Update lädt und prüft den Treiber bei der Installation selbst."
                : "Noch nicht verfügbar – diesen Treiber liefert nur Windows Update selbst " +
                  "(Einstellungen › Windows Update).";
        }

        if (!DownloadOriginPolicy.IsDownloadSource(candidate.Source))
        {
            return "Noch nicht verfügbar – für " + candidate.Source +
                   " gibt es noch keinen geprüften Downloadweg.";
        }

        // Checking for a missing address before IsAllowed is what lets RunAsync use DownloadUri
        // with the null-forgiving operator.
        if (candidate.DownloadUri is null)
        {
            return candidate.Source + " nennt für diesen Treiber keine Downloadadresse.";
        }

        if (!DownloadOriginPolicy.IsAllowed(candidate.Source, candidate.DownloadUri))
        {
            return "Die Downloadadresse gehört nicht zu " + candidate.Source + " oder nutzt kein HTTPS – " +
                   "Download gesperrt.";
        }

        return null;
    }

    public async Task<DownloadResult> DownloadAsync(
        DriverCandidate candidate,
        HardwareDevice device,
        IProgress<DownloadProgress>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        ArgumentNullException.ThrowIfNull(device);

        // A rejected candidate returns at once without waiting for the queue or writing a history
        // record.
        var reason = GetUnavailableReason(candidate);
        if (reason is not null)
        {
            return new DownloadResult(
                OperationOutcome.Failed, PackagePath: null, BytesReceived: 0,
                Sha256: null, SourceUri: candidate.DownloadUri, ErrorMessage: reason);
        }

        // If the token is cancelled while waiting, OperationCanceledException reaches the caller
        // directly, because this wait lies outside the try that releases the permit.
        await _queue.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await RunAsync(candidate, device, progress, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _queue.Release();
        }
    }

    private async Task<DownloadResult> RunAsync(
        DriverCandidate candidate,
        HardwareDevice device,
        IProgress<DownloadProgress>? progress,
        CancellationToken cancellationToken)
    {
        var uri = candidate.DownloadUri!;
        // The folder name depends only on source and version, for example "Hersteller A" with
        // version "31.0.101" gives "Hersteller_A-31.0.101". A retry of the same candidate
        // therefore finds its earlier .part file or finished package.
        var name = SafeName($"{candidate.Source}-{candidate.VendorVersion ?? candidate.Version}");
        var work = Path.Combine(_paths.TempDirectory, "Downloads", name);
        Directory.CreateDirectory(work);

        // The file name comes from the last path segment of the address. If that is empty after
        // cleaning, for example when the path ends in "/", "paket.bin" is used.
        var safeFileName = SafeName(Path.GetFileName(uri.AbsolutePath));
        var fileName = safeFileName.Length > 0 ? safeFileName : "paket.bin";
        var part = Path.Combine(work, fileName + ".part");
        var package = Path.Combine(work, fileName);
        var started = DateTimeOffset.UtcNow;
        long received = 0;
        var finalUri = uri;

        try
        {
            // When the package already exists, finalUri stays the original address, because
            // redirects are not replayed.
            if (!File.Exists(package))
            {
                (received, finalUri) = await DownloadFileAsync(
                    candidate.Source, uri, part, progress, cancellationToken).ConfigureAwait(false);
                // The part file only gets the package name after DownloadFileAsync returns, which
                // happens only when the received length matched any announced total.
                File.Move(part, package, overwrite: true);
            }
            else
            {
                // Ein schon empfangenes Paket wird nicht noch einmal geholt, sondern
                // nur geprüft – ein erneuter Start kostet kein Datenvolumen.
                received = new FileInfo(package).Length;
            }

            _logger.LogInformation(
                "Download {Source} {Version}: {Bytes} Bytes von {Host} empfangen.",
                candidate.Source, candidate.Version, received, finalUri.Host);

            progress?.Report(new DownloadProgress("Wird geprüft (Signatur, Katalog, Gerätezuordnung) …",
                received, received));

            // Verification works inside the work folder, so the DriverDirectory and InfPath it
            // returns point there until they are relocated below.
            var verification = await _security.VerifyAsync(
                package, finalUri, candidate, device, work, cancellationToken).ConfigureAwait(false);

            // A failed check deletes the whole work folder, including the package, so the next
            // attempt downloads from scratch instead of re-checking the same file.
            if (!verification.IsTrusted)
            {
                var failure = verification.FirstFailure?.Details ?? "Die Prüfung ist nicht bestanden.";
                await RecordAsync(candidate, device, finalUri, null, received,
                    verification, "Blocked", failure, started).ConfigureAwait(false);
                TryDelete(work);
                return new DownloadResult(
                    OperationOutcome.Failed, PackagePath: null, received,
                    Sha256: verification.Sha256, SourceUri: finalUri,
                    ErrorMessage: "Blockiert: " + failure, Verification: verification);
            }

            // Erst nach bestandener Prüfung bekommt das Paket seinen dauerhaften Ort
            // im Programmbereich – nur geprüfte Pakete erhalten Installationspfade.
            var releaseDirectory = Path.Combine(_paths.DownloadsDirectory, name);
            // Directory.Move throws when the target exists, so an earlier release under the same
            // name is removed first and replaced.
            if (Directory.Exists(releaseDirectory))
            {
                Directory.Delete(releaseDirectory, recursive: true);
            }

            Directory.CreateDirectory(_paths.DownloadsDirectory);
            // Directory.Move throws IOException when source and target are on different volumes;
            // the IOException handler below turns that into the storage message.
            Directory.Move(work, releaseDirectory);

            // Relocate keeps each path's position inside the folder: with work
            // ".../Temp/Downloads/X" and DriverDirectory ".../Temp/Downloads/X/inf", the result is
            // ".../Downloads/X/inf".
            var released = verification with
            {
                DriverDirectory = Relocate(verification.DriverDirectory!, work, releaseDirectory),
                InfPath = Relocate(verification.InfPath, work, releaseDirectory),
            };
            var releasedPackage = Path.Combine(releaseDirectory, fileName);

            await RecordAsync(candidate, device, finalUri, releasedPackage, received,
                released, "Verified", null, started).ConfigureAwait(false);
            progress?.Report(new DownloadProgress("Geprüft", received, received));

            return new DownloadResult(
                OperationOutcome.Succeeded, releasedPackage, received,
                Sha256: released.Sha256, SourceUri: finalUri, Verification: released);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only cancellation by the caller lands here, because idle timeouts are turned into
            // DownloadException earlier. The .part file, or an already renamed package, stays in
            // the work folder, so a restart resumes or only re-verifies.
            await RecordAsync(candidate, device, finalUri, null, received, null, "Cancelled",
                "Abgebrochen.", started).ConfigureAwait(false);
            return new DownloadResult(OperationOutcome.Cancelled, PackagePath: null, received,
                Sha256: null, SourceUri: finalUri,
                ErrorMessage: "Abgebrochen. Ein erneuter Start setzt den Download fort.");
        }
        catch (DownloadException ex)
        {
            // The messages of DownloadException are already written for the user and are passed on
            // unchanged.
            _logger.LogWarning("Download {Source} {Version} fehlgeschlagen: {Message}",
                candidate.Source, candidate.Version, ex.Message);
            await RecordAsync(candidate, device, finalUri, null, received, null, "Failed",
                ex.Message, started).ConfigureAwait(false);
            return new DownloadResult(OperationOutcome.Failed, PackagePath: null, received,
                Sha256: null, SourceUri: finalUri, ErrorMessage: ex.Message);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Download {Source} {Version} fehlgeschlagen.", candidate.Source, candidate.Version);
            // Network failures and file-system failures get separate messages. Any exception not
            // listed in these filters propagates without a history record.
            var message = ex is HttpRequestException
                ? "Der Server ist nicht erreichbar. Häufige Ursache: keine Internetverbindung."
                : "Die Datei konnte nicht gespeichert werden (Speicherplatz oder Zugriffsrechte prüfen).";
            await RecordAsync(candidate, device, finalUri, null, received, null, "Failed",
                message, started).ConfigureAwait(false);
            return new DownloadResult(OperationOutcome.Failed, PackagePath: null, received,
                Sha256: null, SourceUri: finalUri, ErrorMessage: message);
        }
    }

    /// <summary>
    /// Holt die Datei einmal – setzt ein unterbrochenes Stück fort (Range) und folgt
    /// Weiterleitungen nur innerhalb der Quelle.
    /// </summary>
    private async Task<(long Received, Uri Final)> DownloadFileAsync(
        string source, Uri uri, string part,
        IProgress<DownloadProgress>? progress, CancellationToken cancellationToken)
    {
        // The length of an existing part file decides whether the first request asks for a resume.
        var existing = File.Exists(part) ? new FileInfo(part).Length : 0L;
        var current = uri;

        for (var redirect = 0; ; redirect++)
        {
            // Every hop is checked, including the first address, so a redirect can never leave the
            // candidate's source or HTTPS.
            if (!DownloadOriginPolicy.IsAllowed(source, current))
            {
                throw new DownloadException($"Weiterleitung auf {current.Host} gesperrt – der Server gehört nicht zu {source} oder nutzt kein HTTPS.");
            }

            using var request = new HttpRequestMessage(HttpMethod.Get, current);
            if (existing > 0)
            {
                // Open-ended range "bytes=existing-": for example, 400,000 bytes on disk asks the
                // server for everything from byte 400,000 on.
                request.Headers.Range = new RangeHeaderValue(existing, null);
            }

            // This timeout covers only the wait for response headers, because the request uses
            // ResponseHeadersRead; body reads get their own idle timer in CopyAsync. The token is
            // linked so a caller's cancellation still passes through, and the catch filter tells
            // the two causes apart.
            using var headerTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            headerTimeout.CancelAfter(_idleTimeout);

            HttpResponseMessage response;
            try
            {
                response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead,
                    headerTimeout.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                throw new DownloadException("Der Server hat nicht rechtzeitig geantwortet (Zeitüberschreitung).");
            }

            using (response)
            {
                // Only a 3xx with a Location header counts as a redirect, and a relative Location
                // is resolved against the current address. A 3xx without Location is not a success
                // status, so it ends up in the error branch below with its code.
                if ((int)response.StatusCode is >= 300 and < 400 && response.Headers.Location is { } location)
                {
                    if (redirect >= MaxRedirects)
                    {
                        throw new DownloadException("Zu viele Weiterleitungen – Download abgebrochen.");
                    }

                    current = location.IsAbsoluteUri ? location : new Uri(current, location);
                    continue;
                }

                // After deleting the part file and resetting existing to 0, the next request is
                // sent without a Range header.
                if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                {
                    // Das angefangene Stück passt nicht zur Datei auf dem Server – neu holen.
                    File.Delete(part);
                    existing = 0;
                    continue;
                }

                if (!response.IsSuccessStatusCode)
                {
                    throw new DownloadException(response.StatusCode == HttpStatusCode.NotFound
                        ? "Die Datei gibt es auf dem Server nicht (mehr) – falsche oder veraltete Adresse."
                        : $"Der Server meldet einen Fehler ({(int)response.StatusCode}).");
                }

                // A resume counts only when the server answers 206. If it sends 200 despite the
                // Range header, offset 0 makes CopyAsync truncate the part file and write the
                // whole body afresh.
                var resumed = existing > 0 && response.StatusCode == HttpStatusCode.PartialContent;
                var content = response.Content;
                var length = content.Headers.ContentLength;
                // For example, 400,000 bytes on disk plus a 206 with Content-Length 600,000 give a
                // total of 1,000,000. Without Content-Length the total is null, so neither the
                // size precheck nor the completeness check applies; only the running limit in
                // CopyAsync does.
                long? total = length is null ? null : length.Value + (resumed ? existing : 0);

                if (total is { } expected && expected > _maxBytes)
                {
                    throw new DownloadException("Das Paket ist größer als erlaubt – Download abgebrochen.");
                }

                var received = await CopyAsync(response, part, resumed ? existing : 0, total,
                    progress, cancellationToken).ConfigureAwait(false);

                // Ein vorzeitig beendeter Empfang ist nie ein vollständiges Paket.
                if (total is { } wanted && received != wanted)
                {
                    throw new DownloadException("Die Datei wurde nicht vollständig empfangen.");
                }

                // The final address after redirects is returned so logging, verification and the
                // history record use the host that actually delivered the file.
                return (received, current);
            }
        }
    }

    private async Task<long> CopyAsync(
        HttpResponseMessage response, string part, long offset, long? total,
        IProgress<DownloadProgress>? progress, CancellationToken cancellationToken)
    {
        await using var input = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        // Append keeps the bytes already received when resuming, and Create truncates for a fresh
        // start.
        await using var output = new FileStream(part, offset > 0 ? FileMode.Append : FileMode.Create,
            FileAccess.Write, FileShare.None, bufferSize: 64 * 1024, useAsync: true);

        var buffer = new byte[64 * 1024];
        // The count starts at the offset, so progress and the size limit refer to the whole file,
        // not just this response.
        long written = offset;
        var lastReport = DateTime.MinValue;
        using var idle = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        while (true)
        {
            // Die Wartezeit gilt für jeden einzelnen Lesevorgang – kommt so lange
            // nichts an, gilt die Verbindung als abgerissen.
            idle.CancelAfter(_idleTimeout);
            int read;
            try
            {
                read = await input.ReadAsync(buffer, idle.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                throw new DownloadException("Die Verbindung ist abgerissen (Zeitüberschreitung). Ein erneuter Start setzt den Download fort.");
            }

            if (read == 0)
            {
                // Ende des Datenstroms – ob das Paket vollständig ist, prüft der Aufrufer.
                break;
            }

            written += read;
            // The limit is checked before writing, so a chunk that would cross it is never
            // written; the bytes already on disk remain in the part file.
            if (written > _maxBytes)
            {
                throw new DownloadException("Das Paket ist größer als erlaubt – Download abgebrochen.");
            }

            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);

            // Progress is reported at most every 250 ms. lastReport starts at DateTime.MinValue so
            // the first chunk always reports.
            if (DateTime.UtcNow - lastReport > TimeSpan.FromMilliseconds(250))
            {
                lastReport = DateTime.UtcNow;
                progress?.Report(new DownloadProgress("Wird heruntergeladen …", written, total));
            }
        }

        return written;
    }

    /// <summary>
    /// Does nothing without a repository. The save uses CancellationToken.None, so a cancelled run
    /// can still be recorded. The hardware id is the device's first hardware id, or its Id when it
    /// has none.
    /// </summary>
    private async Task RecordAsync(
        DriverCandidate candidate, HardwareDevice device, Uri uri, string? path,
        long bytes, PackageVerification? verification, string status,
        string? error, DateTimeOffset started)
    {
        if (_repository is null)
        {
            return;
        }

        try
        {
            await _repository.SaveAsync(new DownloadRecord(
                candidate.Source, candidate.VendorVersion ?? candidate.Version,
                HardwareId: device.HardwareIds.FirstOrDefault() ?? device.Id,
                uri, path, bytes, verification?.Sha256, status, verification, error,
                StartedAt: started, FinishedAt: DateTimeOffset.UtcNow),
                CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Die Verlaufsaufzeichnung dient der Information – eine nicht angelegte
            // Datenbank darf den eigentlichen Auftrag nicht scheitern lassen.
            _logger.LogWarning(ex, "Download konnte nicht in der Datenbank vermerkt werden.");
        }
    }

    /// <summary>
    /// Counts the released package folders and sums their sizes and those of the temp work folders.
    /// It takes no queue permit, so the figures may change during a running download.
    /// </summary>
    public DownloadStorageInfo GetStorageInfo()
    {
        var directories = SubDirectories(_paths.DownloadsDirectory);
        var temporary = SubDirectories(Path.Combine(_paths.TempDirectory, "Downloads"));
        return new DownloadStorageInfo(
            _paths.DownloadsDirectory,
            directories.Length,
            directories.Sum(Size),
            temporary.Sum(Size));
    }

    /// <summary>
    /// Only released folders are counted. Temp work folders are deleted as well, which discards
    /// partial .part files so the next download starts from zero. A failing Directory.Delete
    /// propagates, and the permit is still released.
    /// </summary>
    public async Task<int> DeletePackagesAsync(CancellationToken cancellationToken)
    {
        await _queue.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var count = 0;
            foreach (var directory in SubDirectories(_paths.DownloadsDirectory))
            {
                Directory.Delete(directory, recursive: true);
                count++;
            }

            foreach (var directory in SubDirectories(Path.Combine(_paths.TempDirectory, "Downloads")))
            {
                Directory.Delete(directory, recursive: true);
            }

            _logger.LogInformation("{Count} heruntergeladene Treiberpakete auf Wunsch gelöscht.", count);
            return count;
        }
        finally
        {
            _queue.Release();
        }
    }

    private static string[] SubDirectories(string path) =>
        Directory.Exists(path) ? Directory.GetDirectories(path) : [];

    /// <summary>
    /// An unreadable folder counts as 0 bytes as a whole instead of failing the storage summary.
    /// </summary>
    private static long Size(string directory)
    {
        try
        {
            return new DirectoryInfo(directory).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return 0;
        }
    }

    private static string? Relocate(string? path, string from, string to) =>
        path is null ? null : Path.Combine(to, Path.GetRelativePath(from, path));

    /// <summary>
    /// Replaces invalid file-name characters and spaces with '_', trims leading and trailing '.'
    /// and '_', and cuts the result to 80 characters; " a b." becomes "_a_b." and then "a_b". The
    /// result may be empty.
    /// </summary>
    public static string SafeName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var cleaned = new string(value.Select(c => invalid.Contains(c) || c == ' ' ? '_' : c)
            .ToArray()).Trim('.', '_');
        return cleaned.Length > 80 ? cleaned[..80] : cleaned;
    }

    /// <summary>
    /// Used only for blocked packages. A failed deletion is logged instead of thrown, so the
    /// Blocked result is still returned.
    /// </summary>
    private void TryDelete(string directory)
    {
        try
        {
            Directory.Delete(directory, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Blockiertes Paket {Path} konnte nicht gelöscht werden.", directory);
        }
    }

    public void Dispose()
    {
        _http.Dispose();
        _queue.Dispose();
    }

    /// <summary>
    /// Carries a user-facing message. RunAsync catches it and turns it into a Failed result.
    /// </summary>
    private sealed class DownloadException : Exception
    {
        public DownloadException(string message) : base(message)
        {
        }
    }
}
