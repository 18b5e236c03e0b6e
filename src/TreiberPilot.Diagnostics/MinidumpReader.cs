/*
 * Reads only the fixed-size header of Windows crash dump files to recover the bug check code, its
 * four parameters, the dump type, the minor version and the system time. ReadDirectory picks the
 * newest dump files in one folder and reads up to HeaderSize bytes of each. It hands those bytes
 * to Parse, which does no I/O. Parse turns unsupported or damaged headers into a MinidumpInfo that
 * carries an error text instead of throwing.
 */
using System.Buffers.Binary;
using TreiberPilot.Core.Models;

namespace TreiberPilot.Diagnostics;

/// <summary>
/// Liest den Kopf von Windows-Speicherabbildern (*.dmp) aus: Bugcheck-Code, Nutzdaten und die
/// Systemzeit. Es wird niemals der Speicher-Inhalt angerührt – nur die ersten acht
/// Kilobyte.
/// </summary>
public static class MinidumpReader
{
    /// <summary>Benötigte Kopfgröße: Signatur, Bugcheck-Code/-Nutzdaten und Systemzeit.</summary>
    public const int HeaderSize = 8 * 1024;

    /// <summary>Obergrenze je Aufruf; neuere Abbilder bleiben erhalten.</summary>
    public const int MaxDumps = 50;

    // Feldpositionen der 64-Bit-Kopfstruktur von Windows.
    private const int OffsetMinorVersion = 12;
    /// <summary>
    /// Each offset plus its field width lies inside HeaderSize: the parameters span bytes 64 to 95,
    /// and the system time ends at byte 4016, well below 8192.
    /// </summary>
    private const int OffsetBugCheckCode = 56;
    private const int OffsetParameters = 64;
    private const int OffsetDumpType = 3992;
    private const int OffsetSystemTime = 4008;

    /// <summary>Wertet die ersten Bytes einer Datei aus. Das Format ist rein und leicht zu prüfen.</summary>
    public static MinidumpInfo Parse(ReadOnlySpan<byte> header, string fileName, long size, DateTimeOffset lastWrite)
    {
        if (header.Length < 8)
            return Error(fileName, size, lastWrite, "Die Datei ist zu klein für ein Speicherabbild.");

        var signature = System.Text.Encoding.ASCII.GetString(header[..8]);
        if (signature == "PAGEDUMP")
            return Error(fileName, size, lastWrite, "32-Bit-Speicherabbilder werden nicht unterstützt.");
        if (signature.StartsWith("MDMP", StringComparison.Ordinal))
            return Error(fileName, size, lastWrite, "Dieses Format (Benutzermodus-Abbild) wird noch nicht ausgewertet.");
        // A PAGEDU64 header shorter than HeaderSize is also reported as unrecognized, so the
        // fixed-offset reads below never run past the span.
        if (signature != "PAGEDU64" || header.Length < HeaderSize)
            return Error(fileName, size, lastWrite, "Das Format des Speicherabbilds wurde nicht erkannt.");

        var bugCheckCode = BinaryPrimitives.ReadUInt32LittleEndian(header[OffsetBugCheckCode..]);
        var parameters = new ulong[4];
        for (var i = 0; i < 4; i++)
            parameters[i] = BinaryPrimitives.ReadUInt64LittleEndian(header[(OffsetParameters + i * 8)..]);
        var minor = BinaryPrimitives.ReadUInt32LittleEndian(header[OffsetMinorVersion..]);
        var dumpType = BinaryPrimitives.ReadUInt32LittleEndian(header[OffsetDumpType..]);
        var systemTime = BinaryPrimitives.ReadInt64LittleEndian(header[OffsetSystemTime..]);

        // A zero bug check code still returns the time, version and type, but with no BugCheckData
        // and an error text. A minor version outside 1 to 99999 becomes null.
        return new MinidumpInfo(
            fileName, size, lastWrite,
            ToTime(systemTime, lastWrite),
            bugCheckCode == 0 ? null : new BugCheckData(bugCheckCode, parameters),
            minor is > 0 and < 100_000 ? (int)minor : null,
            DumpTypeName(dumpType),
            Error: bugCheckCode == 0 ? "Im Dateikopf ist kein Bugcheck-Code eingetragen." : null);
    }

    /// <summary>
    /// Liest die neuesten Abbilder (nur der *.dmp-Hauptordner, keine Dateisystem-Umleitungen).
    /// Der Ordner kann fehlen, ist aber keine gültige Umleitung.
    /// </summary>
    public static IReadOnlyList<MinidumpInfo> ReadDirectory(string directory, CancellationToken cancellationToken)
    {
        var di = new DirectoryInfo(directory);
        // A missing folder or one that is itself a reparse point yields an empty list, and
        // reparse-point files are skipped, so links are not followed.
        if (!di.Exists || di.Attributes.HasFlag(FileAttributes.ReparsePoint))
            return Array.Empty<MinidumpInfo>();

        var result = new List<MinidumpInfo>();
        foreach (var fi in di.EnumerateFiles("*.dmp", SearchOption.TopDirectoryOnly)
                     .Where(f => !f.Attributes.HasFlag(FileAttributes.ReparsePoint))
                     .OrderByDescending(f => f.LastWriteTimeUtc)
                     .Take(MaxDumps))
        {
            // Cancellation is checked before each file, so a cancelled call throws instead of
            // returning a partial list.
            cancellationToken.ThrowIfCancellationRequested();
            var lastWrite = new DateTimeOffset(fi.LastWriteTimeUtc, TimeSpan.Zero);
            try
            {
                using var stream = new FileStream(fi.FullName, FileMode.Open, System.IO.FileAccess.Read, FileShare.Read);
                var buffer = new byte[HeaderSize];
                var read = 0;
                // Read may return fewer bytes than asked, so it loops until the buffer is full or
                // the file ends. A file shorter than HeaderSize gives a shorter span, which Parse
                // rejects.
                while (read < buffer.Length)
                {
                    var n = stream.Read(buffer, read, buffer.Length - read);
                    if (n == 0) break;
                    read += n;
                }

                result.Add(Parse(buffer.AsSpan(..read), fi.Name, fi.Length, lastWrite));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Only I/O and access errors become error entries, such as a sharing violation
                // when another process holds the file open for writing. Other exceptions propagate
                // to the caller.
                result.Add(Error(fi.Name, fi.Length, lastWrite, "Die Datei konnte nicht gelesen werden: " + ex.Message));
            }
        }
        return result;
    }

    private static DateTimeOffset? ToTime(long fileTime, DateTimeOffset lastWrite)
    {
        // The value is a Windows FILETIME, and zero or negative means unset. Values too large for
        // DateTimeOffset throw and are caught below.
        if (fileTime <= 0) return null;
        try
        {
            // A time is kept only from 2015 on and at most one day after the file's last write
            // time.
            var t = DateTimeOffset.FromFileTime(fileTime).ToUniversalTime();
            // Ausreißer wie 1970-01-01 oder 2039-...: eine unbrauchbare Zeit ist schlechter als keine.
            return t.Year >= 2015 && t <= lastWrite.AddDays(1) ? t : null;
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    /// <summary>
    /// Unlisted type values give null instead of a name.
    /// </summary>
    private static string? DumpTypeName(uint type) => type switch
    {
        1 => "Vollständiges Speicherabbild",
        2 => "Kernelspeicherabbild",
        4 => "Minidump",
        5 => "Vollständiges Speicherabbild",
        6 => "Kernelspeicherabbild",
        _ => null
    };

    /// <summary>
    /// Error entries keep the file name, size and last write time but leave every parsed field
    /// null.
    /// </summary>
    private static MinidumpInfo Error(string fileName, long size, DateTimeOffset lastWrite, string error) =>
        new(fileName, size, lastWrite, null, null, null, null, error);
}
