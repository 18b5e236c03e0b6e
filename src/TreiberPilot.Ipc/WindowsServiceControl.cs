/*
 * Reports and starts the Windows service named by ServiceName by two routes: ServiceController for
 * its status and for starting it, and direct advapi32 calls with query-only rights for the process
 * ID of the running service. Off Windows, each public method returns a neutral answer (Unknown,
 * false or null) at once. The expected controller failures also become those answers instead of
 * exceptions. RunningInstance opens the manager handle and then the service handle, and closes
 * them in reverse order in nested finally blocks.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using TreiberPilot.Core.Models;

namespace TreiberPilot.Ipc;

/// <summary>Fragt den TreiberPilot-Dienst beim Windows-Dienststeuerungs-Manager ab und startet ihn.</summary>
public sealed class WindowsServiceControl : IServiceControl
{
    /// <summary>The service's name, as ServiceConstants.ServiceName of the service registers it.</summary>
    public const string ServiceName = "TreiberPilotService";

    /// <summary>
    /// Information level passed to QueryServiceStatusEx so that it fills a ServiceStatusProcess;
    /// the struct's layout has to match what this level returns.
    /// </summary>
    private const int ScStatusProcessInfo = 0;

    public InstallationServiceState Query()
    {
        if (!OperatingSystem.IsWindows())
        {
            return InstallationServiceState.Unknown;
        }

        try
        {
            using var service = new ServiceController(ServiceName);
            // Only Running and the two stopping-side states are mapped; StartPending, Paused and
            // the other transitional states all report Unknown.
            return service.Status switch
            {
                ServiceControllerStatus.Running => InstallationServiceState.Running,
                ServiceControllerStatus.Stopped or ServiceControllerStatus.StopPending => InstallationServiceState.Stopped,
                _ => InstallationServiceState.Unknown,
            };
        }
        catch (InvalidOperationException exception) when (exception.InnerException is Win32Exception { NativeErrorCode: 1060 })
        {
            // ERROR_SERVICE_DOES_NOT_EXIST
            return InstallationServiceState.NotInstalled;
        }
        catch (InvalidOperationException)
        {
            // Any other controller failure gives Unknown, so only the one missing-service error
            // code yields NotInstalled.
            return InstallationServiceState.Unknown;
        }
    }

    public bool Start()
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        try
        {
            using var service = new ServiceController(ServiceName);
            // Start is skipped when the service already runs, so a repeated call still returns
            // true without sending a second start request.
            if (service.Status != ServiceControllerStatus.Running)
            {
                service.Start();
                // Waits at most 20 seconds; if Running is not reached by then, the timeout is
                // caught below and the method returns false even though the start request was
                // already sent.
                service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(20));
            }

            return true;
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.ServiceProcess.TimeoutException)
        {
            return false;
        }
    }

    /// <summary>
    /// Opened with query rights only, so a standard user can read the service's process, which
    /// ServiceController.ServiceHandle (all access) would refuse.
    /// </summary>
    public ServiceInstance? RunningInstance()
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        const uint scManagerConnect = 0x0001;
        const uint serviceQueryStatus = 0x0004;
        // Null machine and database names select the local service database; connect access is all
        // that is needed to open a service handle from it.
        var manager = OpenSCManagerW(null, null, scManagerConnect);
        if (manager == 0)
        {
            return null;
        }

        try
        {
            var service = OpenServiceW(manager, ServiceName, serviceQueryStatus);
            if (service == 0)
            {
                return null;
            }

            try
            {
                var status = new ServiceStatusProcess();
                // A result appears only when the call succeeds and reports a non-zero process ID;
                // a service that is not running reports zero and so yields null.
                return QueryServiceStatusEx(service, ScStatusProcessInfo, ref status, Marshal.SizeOf<ServiceStatusProcess>(), out _)
                       && status.ProcessId != 0
                    ? new ServiceInstance((int)status.ProcessId)
                    : null;
            }
            finally
            {
                CloseServiceHandle(service);
            }
        }
        finally
        {
            CloseServiceHandle(manager);
        }
    }

    /// <summary>
    /// Mirrors the native SERVICE_STATUS_PROCESS field for field; its marshalled size is passed as
    /// the buffer size, so no field may be added, removed or reordered.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ServiceStatusProcess
    {
        public uint ServiceType;
        public uint CurrentState;
        public uint ControlsAccepted;
        public uint Win32ExitCode;
        public uint ServiceSpecificExitCode;
        public uint CheckPoint;
        public uint WaitHint;
        public uint ProcessId;
        public uint ServiceFlags;
    }

    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool QueryServiceStatusEx(nint service, int infoLevel, ref ServiceStatusProcess buffer, int bufferSize, out int bytesNeeded);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint OpenSCManagerW(string? machineName, string? databaseName, uint desiredAccess);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint OpenServiceW(nint manager, string serviceName, uint desiredAccess);

    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CloseServiceHandle(nint handle);
}
