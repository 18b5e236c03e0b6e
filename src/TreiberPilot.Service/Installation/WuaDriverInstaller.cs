/*
 * Finds one driver update that is not yet installed by its Windows Update ID, using the Windows
 * Update Agent COM API, and wraps it in a handle that can download and install it. Find runs a
 * search in a new session and releases every COM object it creates, except the matching update and
 * its session, which pass to the Handle. The Handle reuses that session for each download and
 * install step, building a fresh one-item collection per call, and Dispose releases the update and
 * the session. Work runs on thread-pool threads, so the token can only stop a task that has not
 * started yet.
 */
using System.Runtime.InteropServices;

namespace TreiberPilot.Service.Installation;

public sealed class WuaDriverInstaller : IWindowsUpdateDriverInstaller
{
    /// <summary>
    /// Limits results to driver updates that are not installed, so an ID for a driver that is
    /// already installed yields null.
    /// </summary>
    private const string Criteria = "IsInstalled=0 and Type='Driver'";

    public Task<IWindowsUpdateDriverHandle?> FindAsync(string updateId, CancellationToken cancellationToken)
        => Task.Run<IWindowsUpdateDriverHandle?>(() => Find(updateId), cancellationToken);

    private static IWindowsUpdateDriverHandle? Find(string updateId)
    {
        var sessionType = Type.GetTypeFromProgID("Microsoft.Update.Session", throwOnError: false)
            ?? throw new InvalidOperationException("Der Windows Update Agent ist auf diesem PC nicht verfügbar.");
        dynamic session = Activator.CreateInstance(sessionType)
            ?? throw new InvalidOperationException("Windows-Update-Sitzung konnte nicht erstellt werden.");
        dynamic? searcher = null;
        dynamic? searchResult = null;
        dynamic? updates = null;
        // Set only when a match is handed to a Handle, telling the finally block to leave the
        // session alive for it.
        var keepSession = false;

        try
        {
            session.ClientApplicationID = "TreiberPilot";
            searcher = session.CreateUpdateSearcher();
            searchResult = searcher.Search(Criteria);
            updates = searchResult.Updates;
            var count = (int)updates.Count;

            for (var i = 0; i < count; i++)
            {
                dynamic update = updates[i];
                var candidateId = (string)update.Identity.UpdateID;
                if (!string.Equals(candidateId, updateId, StringComparison.OrdinalIgnoreCase))
                {
                    // Non-matching updates are released at once, so only the returned update stays
                    // referenced.
                    Release(update);
                    continue;
                }

                // Null titles and hardware IDs become empty text, and both are trimmed. The EULA
                // and downloaded flags reflect the state at search time.
                var offer = new WindowsUpdateOffer(
                    candidateId,
                    ((string)update.Title ?? "").Trim(),
                    ((string)update.DriverHardwareID ?? "").Trim(),
                    (bool)update.EulaAccepted,
                    (bool)update.IsDownloaded);
                keepSession = true;
                return new Handle(session, update, offer);
            }

            return null;
        }
        finally
        {
            // Runs on both returns and on exceptions: the collection, result and searcher are
            // released every time, and the session only when no handle took it.
            Release(updates);
            Release(searchResult);
            Release(searcher);
            if (!keepSession)
            {
                Release(session);
            }
        }
    }

    /// <summary>
    /// FinalReleaseComObject drops all runtime references to the wrapper at once. Null and non-COM
    /// values are skipped, so the finally blocks can pass variables that were never assigned.
    /// </summary>
    private static void Release(object? comObject)
    {
        if (comObject is not null && Marshal.IsComObject(comObject))
        {
            Marshal.FinalReleaseComObject(comObject);
        }
    }

    private sealed class Handle(object session, object update, WindowsUpdateOffer offer) : IWindowsUpdateDriverHandle
    {
        public WindowsUpdateOffer Offer { get; } = offer;

        public Task<WindowsUpdateStepResult> DownloadAsync(CancellationToken cancellationToken)
            => Task.Run(() =>
            {
                dynamic sess = session;
                dynamic? updates = null;
                dynamic? downloader = null;
                dynamic? downloadResult = null;
                try
                {
                    updates = NewCollection();
                    updates.Add(update);
                    downloader = sess.CreateUpdateDownloader();
                    downloader.Updates = updates;
                    downloadResult = downloader.Download();
                    // A download step always reports the reboot flag as false.
                    return new WindowsUpdateStepResult((int)downloadResult.ResultCode, (int)downloadResult.HResult, false);
                }
                finally
                {
                    Release(downloadResult);
                    Release(downloader);
                    Release(updates);
                }
            }, cancellationToken);

        public Task<WindowsUpdateStepResult> InstallAsync(CancellationToken cancellationToken)
            => Task.Run(() =>
            {
                dynamic sess = session;
                dynamic? updates = null;
                dynamic? installer = null;
                dynamic? installResult = null;
                try
                {
                    updates = NewCollection();
                    updates.Add(update);
                    installer = sess.CreateUpdateInstaller();
                    // Both settings keep the installer from showing prompts or any interface.
                    installer.AllowSourcePrompts = false;
                    installer.ForceQuiet = true;
                    installer.Updates = updates;
                    installResult = installer.Install();
                    var hresult = (int)installResult.HResult;
                    // An overall HResult of 0 does not show how the single update fared, so the
                    // result at index 0 (the only item in the collection) supplies the code
                    // instead.
                    if (hresult == 0)
                    {
                        dynamic entry = installResult.GetUpdateResult(0);
                        hresult = entry.HResult;
                        Release(entry);
                    }

                    return new WindowsUpdateStepResult((int)installResult.ResultCode, hresult, (bool)installResult.RebootRequired);
                }
                finally
                {
                    Release(installResult);
                    Release(installer);
                    Release(updates);
                }
            }, cancellationToken);

        /// <summary>
        /// Releases the objects Find handed over, so the step methods must not be called after
        /// Dispose.
        /// </summary>
        public void Dispose()
        {
            Release(update);
            Release(session);
        }

        /// <summary>
        /// The downloader and installer take a collection rather than a single update, so each step
        /// builds a new one through its ProgID.
        /// </summary>
        private static object NewCollection()
        {
            var type = Type.GetTypeFromProgID("Microsoft.Update.UpdateColl", throwOnError: false)
                ?? throw new InvalidOperationException("Der Windows Update Agent ist auf diesem PC nicht verfügbar.");
            return Activator.CreateInstance(type) ?? throw new InvalidOperationException(
                "Update-Liste konnte nicht erstellt werden.");
        }
    }
}
