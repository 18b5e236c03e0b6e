/*
 * Reads a Windows driver INF file into an InfInfo record. The text is decoded by its byte-order
 * mark, then split into lowercase-named sections whose key/value entries keep file order, and the
 * sections are queried afterwards. Values from [Version] have %token% placeholders filled from
 * [Strings] and their quotes removed. Hardware IDs come from the model sections listed under
 * [Manufacturer]. Source file paths join entries from SourceDisksFiles with disk directories from
 * SourceDisksNames.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace TreiberPilot.Security;

/// <summary>Wichtige Daten einer INF-Datei.</summary>
public sealed record InfInfo(
    string Path,
    string? Version,
    DateTimeOffset? DriverDate,
    string? ClassName,
    string? CatalogFile,
    IReadOnlySet<string> HardwareIds,
    IReadOnlyList<string> SourceFiles);

public static class InfReader
{
    public static InfInfo Read(string path)
    {
        // The file is opened once to sniff the byte-order mark and again to read the text; I/O
        // exceptions reach the caller.
        var sections = Parse(File.ReadAllText(path, DetectEncoding(path)));
        // Keys are upper-cased so %token% lookups ignore case, and a key given twice keeps its first
        // value. Without a [Strings] section nothing resolves.
        Dictionary<string, string> strings = sections.TryGetValue("strings", out var ss)
            ? ss.GroupBy(l => l.Key.ToUpperInvariant()).ToDictionary(g => g.Key, g => g.First().Value)
            : [];
        var version = sections.GetValueOrDefault("version") ?? [];

        // Each %name% is replaced by the unquoted [Strings] value, and unknown tokens stay as
        // written. For example, %Missing% is left unchanged.
        string? Resolve(string? value) =>
            value is null ? null : Regex.Replace(value, "%([^%]+)%", m =>
                strings.TryGetValue(m.Groups[1].Value.ToUpperInvariant(), out var s) ? Unquote(s)! : m.Value);
        // Only the first matching [Version] key counts, compared case-insensitively. A missing key
        // yields null, while a key with an empty value yields "".
        string? Get(string key) =>
            version.FirstOrDefault(l => l.Key.Equals(key, StringComparison.OrdinalIgnoreCase)).Value is { } raw
                ? Unquote(Resolve(raw)!)
                : null;

        var (driverDate, versionString) = ParseDriverVer(Get("DriverVer"));

        // The amd64-decorated catalog wins over the NT one, which wins over the plain key.
        var catalog = Get("CatalogFile.NTamd64") ?? Get("CatalogFile.NT") ?? Get("CatalogFile");

        // Hardware-IDs: alle Modelleintraege ("Name = Install, HWID [, HWID...]").
        var hardwareIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Entries look like "Mfg = Models, NTamd64, NTx86", where the first part names the model
        // section.
        foreach (var (_, model) in sections.GetValueOrDefault("manufacturer") ?? [])
        {
            var parts = model.Split(',').Select(p => p.Trim()).ToArray();
            var baseName = parts[0];
            var sectionNames = parts.Skip(1).Where(d => d.Length > 0).ToArray();
            // Without decorations the bare name is used. Otherwise only NTamd64 decorations count,
            // so "Models,NTamd64.10.0,NTx86" reads only section "models.ntamd64.10.0". A list
            // holding just NTx86 contributes no IDs.
            foreach (var section in sectionNames.Length == 0
                ? new[] { baseName }
                : sectionNames.Where(d => d.StartsWith("NTamd64", StringComparison.OrdinalIgnoreCase))
                              .Select(d => baseName + "." + d))
            {
                foreach (var (key, value) in sections.GetValueOrDefault(section.ToLowerInvariant()) ?? [])
                {
                    // Model lines read "Device = Install, HWID1, HWID2". Skip(1) drops the install
                    // section name, and the case-insensitive set removes duplicate IDs.
                    foreach (var hid in value.Split(',').Skip(1).Select(i => i.Trim()).Where(i => i.Length > 0))
                    {
                        hardwareIds.Add(Resolve(hid)!.ToUpperInvariant());
                    }
                }
            }
        }

        var sources = new List<string>();
        // The exact comparison works because Parse stores section names in lowercase.
        foreach (var section in sections.Keys.Where(k => k == "sourcedisksfiles" || k == "sourcedisksfiles.amd64"))
        {
            var disks = SourceDisks(sections);
            foreach (var (file, fields) in sections[section])
            {
                var parts = fields.Split(',');
                var disk = parts[0].Trim();
                var subdir = parts.Length > 1 ? parts[1].Trim() : "";
                var diskDir = disks.GetValueOrDefault(disk, "");
                // Disk "1" with directory "drv", subdirectory "x64" and file "a.sys" gives
                // "drv\x64\a.sys" on Windows. An unknown disk contributes an empty directory.
                sources.Add(System.IO.Path.Combine(diskDir, subdir, file.Trim()).TrimStart('\\', '/'));
            }
        }

        return new InfInfo(path, versionString, driverDate, Get("Class"), catalog,
            hardwareIds, sources.Distinct(StringComparer.OrdinalIgnoreCase).ToList());
    }

    /// <summary>
    /// Maps each disk id to its fourth field, the path, with slashes trimmed at both ends. Entries
    /// with fewer fields map to "". The amd64 section is read second, so its entries override the
    /// same id.
    /// </summary>
    private static Dictionary<string, string> SourceDisks(
        Dictionary<string, List<KeyValuePair<string, string>>> sections)
    {
        var disks = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var section in new[] { "sourcedisksnames", "sourcedisksnames.amd64" })
        {
            foreach (var (disk, fields) in sections.GetValueOrDefault(section) ?? [])
            {
                var f = fields.Split(',');
                disks[disk.Trim()] = f.Length > 3 ? Unquote(f[3].Trim())!.Trim('\\', '/') : "";
            }
        }
        return disks;
    }

    /// <summary>
    /// "DriverVer = MM/DD/YYYY[,version]" -> Datum (UTC-Mitternacht) und Version.
    /// </summary>
    public static (DateTimeOffset? Date, string? Version) ParseDriverVer(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return (null, null);
        }
        // Splitting into at most two parts keeps any further commas inside the version.
        var parts = value.Split(',', 2);
        // Both zero-padded and unpadded month/day forms are accepted. An unparsable date still
        // returns the version.
        DateTimeOffset? date = DateTime.TryParseExact(parts[0].Trim(), ["MM/dd/yyyy", "M/d/yyyy"],
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? new DateTimeOffset(d, TimeSpan.Zero)
            : null;
        return (date, parts.Length > 1 ? parts[1].Trim() : null);
    }

    private static Encoding DetectEncoding(string path)
    {
        using var stream = File.OpenRead(path);
        // Only FF FE selects UTF-16 little-endian. Anything else, including files shorter than two
        // bytes, is read as UTF-8.
        Span<byte> bom = stackalloc byte[2];
        return stream.Read(bom) == 2 && bom[0] == 0xFF && bom[1] == 0xFE
            ? Encoding.Unicode
            : Encoding.UTF8;
    }

    /// <summary>
    /// Whitespace outside the quotes is trimmed first, so " \" a \" " becomes " a ".
    /// </summary>
    private static string Unquote(string value) => value.Trim().Trim('"');

    /// <summary>Sektionen mit ihren Eintraegen in Dateireihenfolge.</summary>
    private static Dictionary<string, List<KeyValuePair<string, string>>> Parse(string text)
    {
        var sections = new Dictionary<string, List<KeyValuePair<string, string>>>(StringComparer.OrdinalIgnoreCase);
        List<KeyValuePair<string, string>>? current = null;
        var continued = "";

        foreach (var raw in text.Split('\n'))
        {
            // Comments are stripped before the continuation check, so a backslash followed by a
            // comment still continues the line.
            var line = StripComment(raw).TrimEnd('\r').Trim();
            // Zeilenfortsetzung mit \ am Ende.
            if (line.EndsWith('\\'))
            {
                continued += line[..^1];
                continue;
            }
            line = (continued + line).Trim();
            continued = "";
            if (line.Length == 0)
            {
                continue;
            }
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                var name = line[1..^1].Trim().ToLowerInvariant();
                // A repeated section header appends to the existing list.
                if (!sections.TryGetValue(name, out current))
                {
                    current = [];
                    sections[name] = current;
                }
            }
            else if (current is not null)
            {
                // Lines before the first header are ignored. Splitting happens at the first '=',
                // so values may contain '=', and a line without one becomes a key with an empty
                // value.
                var eq = line.IndexOf('=');
                current.Add(eq < 0
                    ? new KeyValuePair<string, string>(line, "")
                    : new KeyValuePair<string, string>(line[..eq].Trim(), line[(eq + 1)..].Trim()));
            }
        }

        return sections;
    }

    /// <summary>Kommentar ab ';', aber nicht innerhalb von Anfuehrungszeichen.</summary>
    private static string StripComment(string line)
    {
        var quoted = false;
        for (var i = 0; i < line.Length; i++)
        {
            if (line[i] == '"')
            {
                // A quote toggles quoting, so a ';' inside quotes is kept, and an unclosed quote
                // keeps the rest of the line.
                quoted = !quoted;
            }
            else if (line[i] == ';' && !quoted)
            {
                return line[..i];
            }
        }
        return line;
    }
}
