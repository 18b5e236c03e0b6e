// Stand-in for the Windows machine itself: one folder whose JSON files hold what the stand-ins in
// stubs/ read in place of Windows (devices, driver store, system and graphics information, the
// registry's MachineGuid, and the Windows folder, see StoreDriver). Tests and tries fill it with
// their own data.
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TreiberPilot.Stubs;

public sealed class MachineFolder
{
    /// <summary>The variable that hands the folder to the stand-in programs on PATH.</summary>
    public const string EnvironmentVariable = "TREIBERPILOT_MACHINE";

    public const string DevicesFile = "devices.json";
    public const string DriverStoreFile = "driver-store.json";
    public const string SystemFile = "system.json";
    public const string GamingFile = "gaming.json";
    public const string SignaturesFile = "signatures.json";
    public const string EventsFolder = "events";

    /// <summary>The registry's MachineGuid (HKLM\SOFTWARE\Microsoft\Cryptography), as a JSON string.</summary>
    public const string MachineGuidFile = "machine-guid.json";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public MachineFolder(string path)
    {
        Path = System.IO.Path.GetFullPath(path);
        Directory.CreateDirectory(Path);
    }

    public string Path { get; }

    public static MachineFolder FromEnvironment() =>
        new(Environment.GetEnvironmentVariable(EnvironmentVariable)
            ?? throw new InvalidOperationException($"{EnvironmentVariable} nennt keinen Maschinenordner."));

    /// <summary>A missing file reads as the default value: the machine has none of that.</summary>
    public T? Read<T>(string name)
    {
        var file = System.IO.Path.Combine(Path, name);
        return File.Exists(file) ? JsonSerializer.Deserialize<T>(File.ReadAllText(file), Json) : default;
    }

    public void Write<T>(string name, T value) =>
        File.WriteAllText(System.IO.Path.Combine(Path, name), JsonSerializer.Serialize(value, Json));
}
