/*
 * Exception that lists every validation error. The message puts a fixed German prefix before the
 * errors joined by single spaces, and Errors keeps the list itself.
 */
namespace TreiberPilot.Core.Exceptions;

public sealed class SettingsValidationException : TreiberPilotException
{
    public SettingsValidationException(IReadOnlyList<string> errors)
        : base("Die Einstellungen sind ungültig: " + string.Join(" ", errors))
    {
        Errors = errors;
    }

    public IReadOnlyList<string> Errors { get; }
}
