using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;

namespace TreiberPilot.Service.Ipc;

/// <summary>
/// Lässt nur die TreiberPilot-App an die Pipe: der Prozess am anderen Ende muss TreiberPilot.exe aus
/// dem Installationsordner des Dienstes sein.
/// </summary>
public sealed class PipeClientVerifier : IPipeClientVerifier
{
    public const string AppFileName = "TreiberPilot.exe";

    public string? Verify(NamedPipeServerStream pipe)
    {
        if (!OperatingSystem.IsWindows() || !GetNamedPipeClientProcessId(pipe.SafePipeHandle, out var processId))
        {
            return "Der Aufrufer konnte nicht geprüft werden.";
        }

        try
        {
            using var client = Process.GetProcessById(processId);
            var expected = Path.Combine(AppContext.BaseDirectory, AppFileName);
            return string.Equals(client.MainModule?.FileName, expected, StringComparison.OrdinalIgnoreCase)
                ? null
                : "Nur die TreiberPilot-App darf den Dienst verwenden.";
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            return "Der Aufrufer konnte nicht geprüft werden.";
        }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetNamedPipeClientProcessId(SafeHandle pipe, out int clientProcessId);
}
