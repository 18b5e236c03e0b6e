/*
 * Reads one Windows Update driver policy value from the registry and lists driver updates that are
 * not yet installed, using the late-bound Windows Update Agent COM session. GetPolicyRestriction
 * works on its own and returns either a message for the UI or null. SearchDrivers creates a
 * session, then a searcher, then a search result, maps each usable entry into a
 * WindowsUpdateDriverInfo, and passes the COM objects it obtained to Release in finally blocks.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace TreiberPilot.Sources;

/// <summary>
/// Liest Windows-Update-Treiberkandidaten lokal über den WUA-COM-Client aus.
/// Lädt keine Pakete herunter und führt keine Installation aus.
/// </summary>
public sealed class WuaDriverSearcher : IWindowsUpdateDriverSearcher
{
    /// <summary>
    /// Suchkriterien: nicht installierte Treiber.
    /// </summary>
    private const string Criteria = "IsInstalled=0 and Type='Driver'";

    /// <summary>
    /// Registry-Schlüssel der Treiber-Richtlinie „Keine Treiber in
    /// Windows-Updates einschließen“ unter HKLM.
    /// </summary>
    private const string PolicyKey = @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate";

    /// <summary>
    /// Prüft die lokale Treiber-Richtlinie vor der Suche. Liefert den für die
    /// UI bestimmten Text, wenn Treiber über WUA ausgeschlossen sind — sonst
    /// null. Bei nicht lesbarem Registry-Zweig fail-safe null (dann bleibt es
    /// bei der normalen, ehrlichen Suche).
    /// </summary>
    public string? GetPolicyRestriction()
    {
        try
        {
            // The 64-bit view is requested explicitly so the policy key is read from the native
            // hive even when the process runs as 32-bit.
            using var hklm = RegistryKey.OpenBaseKey(
                RegistryHive.LocalMachine, RegistryView.Registry64);
            // OpenSubKey yields null when the policy key is absent, and the null-conditional
            // access then leaves raw null, so a missing policy means no restriction.
            using var key = hklm.OpenSubKey(PolicyKey);
            var raw = key?.GetValue("ExcludeWUDriversInQualityUpdate");
            // Only a DWORD equal to 1 counts as excluded; 0, a missing value, or a value of
            // another type such as a string falls through to null.
            return raw is int v && v == 1
                ? "Treiber über Windows Update sind auf diesem PC per "
                  + "Richtlinie ausgeschlossen („Keine Treiber in Windows-"
                  + "Updates einschließen“)."
                : null;
        }
        catch (Exception exception) when (
            exception is System.Security.SecurityException
                or UnauthorizedAccessException or System.IO.IOException)
        {
            // Only these three access failures are swallowed; any other exception reaches the
            // caller.
            return null;
        }
    }

    /// <inheritdoc />
    public IReadOnlyList<WindowsUpdateDriverInfo> SearchDrivers()
    {
        // Without throwOnError the lookup returns null for an unregistered ProgID, which is turned
        // into an explicit exception before any COM object exists.
        var sessionType = Type.GetTypeFromProgID("Microsoft.Update.Session", throwOnError: false)
            ?? throw new InvalidOperationException("Der Windows Update Agent ist auf diesem PC nicht verfügbar.");

        // These are declared outside the try so the finally block can release whatever was created
        // before a failure; Release skips the ones still null.
        object? session = null;
        object? searcher = null;
        object? result = null;
        try
        {
            session = Activator.CreateInstance(sessionType)
                ?? throw new InvalidOperationException("Windows-Update-Sitzung konnte nicht erstellt werden.");
            dynamic dynamicSession = session;
            dynamicSession.ClientApplicationID = "TreiberPilot";

            dynamic dynamicSearcher = dynamicSession.CreateUpdateSearcher();
            searcher = dynamicSearcher;
            dynamic dynamicResult = dynamicSearcher.Search(Criteria);
            result = dynamicResult;

            var updates = new List<WindowsUpdateDriverInfo>();
            dynamic dynamicUpdates = dynamicResult.Updates;
            // The collection is indexed from 0 to Count minus 1, so a Count of 3 reads items 0, 1
            // and 2.
            var count = (int)dynamicUpdates.Count;
            for (var index = 0; index < count; index++)
            {
                object item = dynamicUpdates[index];
                // The per-item finally releases the item even when it is skipped by continue or
                // when a property read throws.
                try
                {
                    dynamic update = item;
                    var driverHardwareId = (string)update.DriverHardwareID;
                    var title = (string)update.Title;
                    // Entries lacking a hardware ID or title are dropped without adding anything
                    // to the list.
                    if (string.IsNullOrWhiteSpace(driverHardwareId) || string.IsNullOrWhiteSpace(title))
                    {
                        continue;
                    }

                    var driverDate = update.DriverVerDate;
                    var supportUrl = (string)update.SupportUrl;
                    // Only the calendar date is kept and labelled UTC without conversion, so any
                    // time of day maps to midnight UTC of that same day; a non-DateTime value
                    // gives null.
                    var driverDateOffset = driverDate is DateTime value
                        ? new DateTimeOffset(DateTime.SpecifyKind(value.Date, DateTimeKind.Utc))
                        : (DateTimeOffset?)null;

                    // A missing, empty or relative support URL fails the absolute parse and leaves
                    // SupportUri null.
                    updates.Add(new WindowsUpdateDriverInfo(
                        Title: title.Trim(),
                        UpdateId: (string)update.Identity.UpdateID,
                        HardwareId: driverHardwareId.Trim(),
                        Provider: (string)update.DriverProvider,
                        Manufacturer: (string)update.DriverManufacturer,
                        DriverModel: (string)update.DriverModel,
                        DriverClass: (string)update.DriverClass,
                        DriverDate: driverDateOffset,
                        SupportUri: Uri.TryCreate(supportUrl, UriKind.Absolute, out var parsedSupportUrl)
                            ? parsedSupportUrl
                            : null));
                }
                finally
                {
                    Release(item);
                }
            }

            // The Updates collection is released only after the loop has finished with every item.
            Release(dynamicUpdates);
            return updates;
        }
        finally
        {
            Release(result);
            Release(searcher);
            Release(session);
        }
    }

    /// <summary>
    /// FinalReleaseComObject drops the wrapper's reference count to zero at once, so the object is
    /// unusable afterwards; null and non-COM values are ignored.
    /// </summary>
    private static void Release(object? comObject)
    {
        if (comObject is not null && Marshal.IsComObject(comObject))
        {
            Marshal.FinalReleaseComObject(comObject);
        }
    }
}
