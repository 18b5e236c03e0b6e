namespace TreiberPilot.Sources;

/// <summary>Ein Treiberangebot, das Windows Update für diesen PC bereithält.</summary>
public sealed record WindowsUpdateDriverInfo(
    string Title,
    string UpdateId,
    string HardwareId,
    string? Provider,
    string? Manufacturer,
    string? DriverModel,
    string? DriverClass,
    DateTimeOffset? DriverDate,
    Uri? SupportUri);
