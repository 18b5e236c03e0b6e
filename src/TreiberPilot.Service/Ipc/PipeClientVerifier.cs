/*
 * Decides whether the process at the client end of a named pipe may use the service. It asks
 * Windows for the client's process ID, opens that process for limited query access, reads its full
 * image path and compares that path, ignoring case, with TreiberPilot.exe in the service's own
 * base directory. Verify returns null to accept and a German refusal text otherwise, and every
 * failure along the way counts as a refusal.
 */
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

    private const uint ProcessQueryLimitedInformation = 0x1000;

    public string? Verify(NamedPipeServerStream pipe)
    {
        // Off Windows, or when the client's process ID cannot be read, image stays null and the
        // caller is refused.
        var image = OperatingSystem.IsWindows() && GetNamedPipeClientProcessId(pipe.SafePipeHandle, out var processId)
            ? ImagePath(processId)
            : null;
        if (image is null)
        {
            return "Der Aufrufer konnte nicht geprüft werden.";
        }

        var expected = Path.Combine(AppContext.BaseDirectory, AppFileName);
        return string.Equals(image, expected, StringComparison.OrdinalIgnoreCase)
            ? null
            : "Nur die TreiberPilot-App darf den Dienst verwenden.";
    }

    /// <summary>The full path of the process's program, read with the least rights that allow it.</summary>
    private static string? ImagePath(int processId)
    {
        var process = OpenProcess(ProcessQueryLimitedInformation, false, processId);
        if (process == 0)
        {
            return null;
        }

        try
        {
            // On input, size is the buffer capacity; on success Windows rewrites it to the number
            // of characters copied, which bounds the new string.
            var buffer = new char[32768];
            var size = buffer.Length;
            return QueryFullProcessImageNameW(process, 0, buffer, ref size) ? new string(buffer, 0, size) : null;
        }
        finally
        {
            CloseHandle(process);
        }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetNamedPipeClientProcessId(SafeHandle pipe, out int clientProcessId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint desiredAccess, [MarshalAs(UnmanagedType.Bool)] bool inheritHandle, int processId);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool QueryFullProcessImageNameW(nint process, int flags, [Out] char[] name, ref int size);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CloseHandle(nint handle);
}
