namespace TreiberPilot.Core.Enums;

/// <summary>
/// Gemeinsame Endgrenze abgeschlossener Operationen. PartiallySucceeded ist kein sprachlicher Ersatz, sondern ein an jedem Eintrag nachvollziehbarer Zustand.
/// </summary>
public enum OperationOutcome
{
    /// <summary>
    /// Succeeded is zero and therefore the default value, so an outcome that was never assigned
    /// reads as success.
    /// </summary>
    Succeeded = 0,
    PartiallySucceeded = 1,
    Failed = 2,
    Cancelled = 3,

    /// <summary>
    /// The operation ran, but whether it worked cannot be told yet, e.g. before a pending restart.
    /// </summary>
    Unknown = 4,
}
