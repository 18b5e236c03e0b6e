namespace TreiberPilot.Service.Ipc;

/// <summary>Prüft den Aufrufer einer Named-Pipe-Verbindung.</summary>
public interface IPipeClientVerifier
{
    /// <summary>
    /// Receives the server side of the pipe in order to check whoever connected to it.
    /// </summary>
    string? Verify(System.IO.Pipes.NamedPipeServerStream pipe);
}
