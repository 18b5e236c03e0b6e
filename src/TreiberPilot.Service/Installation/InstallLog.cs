/*
 * Writes a UTF-8 install log that flushes after each line. If the file cannot be created, Create
 * returns an instance with a null path and writer, so Write and Dispose do nothing and callers
 * need no checks.
 */
using System.Text;

namespace TreiberPilot.Service.Installation;

/// <summary>
/// Schrittweises Protokoll einer Installation – jeder Schritt und jeder Befehl mit Tool, Argumenten,
/// Exitcode, Ausgabe und Ergebnis.
/// </summary>
internal sealed class InstallLog : IDisposable
{
    private readonly StreamWriter? _writer;

    private InstallLog(string? path, StreamWriter? writer)
    {
        Path = path;
        _writer = writer;
    }

    public string? Path { get; }

    public static InstallLog Create(string directory, string deviceName, DateTimeOffset now)
    {
        try
        {
            Directory.CreateDirectory(directory);
            // The name combines a timestamp, a sanitized device name and six GUID hex digits,
            // keeping runs in the same second apart.
            var file = System.IO.Path.Combine(directory, $"{now:yyyyMMdd-HHmmss}-{SafeName(deviceName)}-{Guid.NewGuid().ToString("N")[..6]}.log");
            return new InstallLog(file, new StreamWriter(file, append: false, Encoding.UTF8) { AutoFlush = true });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Ein fehlendes Protokoll verhindert die Installation nicht.
            return new InstallLog(null, null);
        }
    }

    public void Write(string message)
    {
        // Line stamps come from the local system clock, not from the time passed to Create.
        _writer?.WriteLine($"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss} {message}");
    }

    public static string SafeName(string value)
    {
        var invalid = System.IO.Path.GetInvalidFileNameChars();
        // Invalid characters and whitespace become underscores, then edge underscores and dots are
        // trimmed: "USB Audio/Device" becomes "USB_Audio_Device".
        var cleaned = new string(value.Select(c => invalid.Contains(c) || char.IsWhiteSpace(c) ? '_' : c).ToArray()).Trim('_', '.');
        // An empty result falls back to "Geraet", and longer names are cut to 40 characters.
        return string.IsNullOrEmpty(cleaned) ? "Geraet" : cleaned[..Math.Min(cleaned.Length, 40)];
    }

    public void Dispose() => _writer?.Dispose();
}
