/*
 * Asks Windows System Restore, through the native SRSetRestorePointW call, for a restore point
 * marked as a driver install, and always answers with a German status text rather than throwing
 * for the expected failures. A successful start is closed at once by a second call that passes
 * back the sequence number Windows returned, so the point exists before any driver change begins.
 * Off Windows, or when the native library or its entry point is missing, the method returns an
 * explanatory text without creating anything.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

namespace TreiberPilot.Service.Installation;

/// <summary>Legt über SRSetRestorePoint einen Windows-Wiederherstellungspunkt an, bevor ein Treiber wechselt.</summary>
public sealed class RestorePointService(ILogger<RestorePointService> logger) : IRestorePointService
{
    private const int BeginSystemChange = 100;
    private const int DeviceDriverInstall = 10;

    /// <summary>
    /// The result is a user-facing text in every case, success or not; no flag is returned, so
    /// success differs from failure only in the text.
    /// </summary>
    public string TryCreate(string description)
    {
        if (!OperatingSystem.IsWindows())
        {
            return "Kein Wiederherstellungspunkt: Windows-Systemwiederherstellung ist hier nicht verfügbar.";
        }

        try
        {
            var info = new RestorePointInfo
            {
                EventType = BeginSystemChange,
                RestorePointType = DeviceDriverInstall,
                Description = ("TreiberPilot: " + description) is var text && text.Length > 255 ? text[..255] : text,
            };
            // Success needs both a true return and a zero status; if either fails, control falls
            // through to the logged refusal below.
            if (SRSetRestorePointW(ref info, out var status) && status.Status == 0)
            {
                // Ending the change at once keeps the point; the driver change follows it.
                var end = new RestorePointInfo { EventType = 101, SequenceNumber = status.SequenceNumber, Description = "" };
                SRSetRestorePointW(ref end, out _);
                return "Wiederherstellungspunkt angelegt.";
            }

            // Windows refuses a second point within 24 hours and when System Restore is off.
            logger.LogInformation("Kein Wiederherstellungspunkt (Status {Status}).", status.Status);
            return $"Kein Wiederherstellungspunkt: Windows hat keinen angelegt (Fehler {status.Status}), etwa weil es heute schon einen gibt " +
                   "oder die Systemwiederherstellung ausgeschaltet ist.";
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException)
        {
            logger.LogWarning(exception, "Systemwiederherstellung nicht verfügbar.");
            return "Kein Wiederherstellungspunkt: Die Systemwiederherstellung ist auf diesem PC nicht verfügbar.";
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
    private struct RestorePointInfo
    {
        public int EventType;
        public int RestorePointType;
        public long SequenceNumber;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string Description;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct StateManagerStatus
    {
        public int Status;
        public long SequenceNumber;
    }

    [DllImport("srclient.dll", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SRSetRestorePointW(ref RestorePointInfo info, out StateManagerStatus status);
}
