namespace TreiberPilot.Core.Models;

/// <summary>One display adapter as reported by the operating system, with its current driver.</summary>
public sealed record GpuInfo(
    string Name,
    string Vendor,
    string VendorId,
    ulong? MemoryBytes,
    string? DriverVersion,
    string? DriverDate,
    string DriverProvider,
    string? WddmVersion,
    string MatchingDeviceId);

/// <summary>Direct3D rendering support of the running machine.</summary>
public sealed record Direct3DInfo(
    string? FeatureLevel,
    bool? Direct3D12,
    string? ShaderModel,
    string Message);

/// <summary>
/// Graphics and gaming readiness: the GPUs in the machine, whether DirectX 12 is available,
/// and plain-language notes.
/// </summary>
public sealed record GamingInfo(
    IReadOnlyList<GpuInfo> Gpus,
    Direct3DInfo Direct3D,
    IReadOnlyList<string> Notes);
