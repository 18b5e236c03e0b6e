namespace TreiberPilot.Core.Models;

public enum DiagnosticSeverity
{
    /// <summary>
    /// Values rise with severity from Info to Critical. Reordering them changes any comparison by
    /// value.
    /// </summary>
    Info = 0,

    /// <summary>
    /// Worth a look but not a fault yet, e.g. a display driver reset or a corrected hardware error.
    /// </summary>
    Notice = 1,
    Warning = 2,
    Error = 3,
    Critical = 4,
}
