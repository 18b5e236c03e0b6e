using System.Collections.Generic;

namespace TreiberPilot.Core.Models;

/// <summary>Результат попытки сопоставить драйверы каталога (<see cref="DriverCandidate"/>) с найденными
/// устройствами: признак доступности, словарь ИД устройства → найденные кандидаты и сообщение.</summary>
public sealed record DeviceDriverMatchResult(
    bool IsAvailable,
    IReadOnlyDictionary<string, IReadOnlyList<DriverCandidate>> CandidatesByDevice,
    string Message)
{
    /// <summary>Отказ с сообщением и пустым набором кандидатов.</summary>
    public static DeviceDriverMatchResult Unavailable(string message) => new(false, new Dictionary<string, IReadOnlyList<DriverCandidate>>(), message);
}
