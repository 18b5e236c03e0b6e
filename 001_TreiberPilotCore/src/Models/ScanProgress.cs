namespace TreiberPilot.Core.Models;

/// <summary>Промежуточный отчёт о ходе сканирования: текст текущего шага и доля выполнения.</summary>
public sealed record ScanProgress(string Step, double Fraction);
