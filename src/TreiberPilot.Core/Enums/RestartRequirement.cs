namespace TreiberPilot.Core.Enums;

/// <summary>
/// Ob Windows nach einer Installation einen Neustart selbst verlangt hat. Unbekannt ist ausdrücklich <see cref="Unknown"/> und nicht »nicht nötig«:
/// nur tatsächlich ausgewerteter Neustartbedarf darf als solcher erscheinen.
/// </summary>
public enum RestartRequirement
{
    /// <summary>
    /// Being zero, Unknown is also what a default-initialised field holds.
    /// </summary>
    Unknown = 0,
    NotRequired = 1,
    Required = 2,
}
