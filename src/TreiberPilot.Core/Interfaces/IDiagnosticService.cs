/*
 * Builds a diagnostic report from the given options, optionally reports progress as text, and can
 * be cancelled.
 */
using TreiberPilot.Core.Models;

namespace TreiberPilot.Core.Interfaces;

public interface IDiagnosticService
{
    Task<DiagnosticReport> AnalyzeAsync(
        DiagnosticOptions options,
        IProgress<string>? progress,
        CancellationToken cancellationToken);
}
