using TreiberPilot.Core.Models;

namespace TreiberPilot.Core.Interfaces;

public interface IDiagnosticReportGenerator
{
    /// <summary>
    /// All four renderers take the same report, so they differ in format, not in findings.
    /// </summary>
    string ToText(DiagnosticReport report);

    string ToHtml(DiagnosticReport report);

    string ToJson(DiagnosticReport report);

    /// <summary>
    /// Berichtsmodus »für KI-Analyse«: derselbe Befund, aber ohne Seriennummern und Schlüssel und mit zusätzlich ausgewerteten Geräte- und Treibereinträgen aus Windows; diese bleiben als solche gekennzeichnet.
    /// </summary>
    string ToAiText(DiagnosticReport report);
}
