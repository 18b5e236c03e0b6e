using System.Collections.Generic;
using System.Linq;
using TreiberPilot.Core.Enums;

namespace TreiberPilot.Core.Models;

/// <summary>Результат одного сканирования: устройства, найденные новые драйверы и ошибки.</summary>
public sealed record ScanResult(
    DateTimeOffset StartedAt,
    TimeSpan Duration,
    OperationOutcome Outcome,
    IReadOnlyList<ScanFinding> Findings,
    IReadOnlyList<DriverRecommendation> Recommendations,
    IReadOnlyList<string> Errors,
    IReadOnlyList<DriverSourceStatus>? Sources = null,
    bool OnlineSearchEnabled = false)
{
    /// <summary>Статус каждого проверенного источника для этого сканирования (пустая последовательность, если никакой статус
    /// не был записан).</summary>
    public IReadOnlyList<DriverSourceStatus> SourceStatuses => Sources ?? [];

    /// <summary>True, если хотя бы один источник был реально опрошен в этом сканировании.</summary>
    public bool OnlineSearched => SourceStatuses.Any(s => s.State == DriverSourceState.Searched);

    /// <summary>Число устройств с данным статусом.</summary>
    public int Count(DriverStatus status) => Findings.Count(f => f.Status == status);

    /// <summary>Найти находку устройства по его идентификатору или <see langword="null"/>, если такого устройства нет.</summary>
    public ScanFinding? Find(string deviceId) => Findings.FirstOrDefault(f => string.Equals(f.Device.Id, deviceId, StringComparison.Ordinal));
}
