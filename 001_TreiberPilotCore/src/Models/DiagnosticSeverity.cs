namespace TreiberPilot.Core.Models;

public enum DiagnosticSeverity
{
    /// <summary>
    /// Values rise with severity from Info to Critical. Reordering them changes any comparison by
    /// value.
    /// </summary>
    Info = 0,
    Warning = 1,
    Error = 2,
    Critical = 3,
}
