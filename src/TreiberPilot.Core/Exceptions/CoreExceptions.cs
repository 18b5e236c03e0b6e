using TreiberPilot.Core.Models;

namespace TreiberPilot.Core.Exceptions;

/// <summary>Basis für anwendungsspezifische Fehler der Kern-Bibliothek.</summary>
public class TreiberPilotException : Exception
{
    /// <summary>Initialisiert eine neue Instanz mit der angegebenen Meldung.</summary>
    public TreiberPilotException(string message) : base(message)
    {
    }

    /// <summary>Initialisiert eine neue Instanz mit der angegebenen Meldung und dem inneren Fehler.</summary>
    public TreiberPilotException(string message, Exception innerException) : base(message, innerException)
    {
    }
}

/// <summary>
/// Eine Pro-Funktion ist zum angeforderten Zeitpunkt gesperrt (Free-Modus). Trägt die
/// <see cref="ProFeature"/>-Konstante der gesperrten Funktion; die Meldung wird über
/// <see cref="ProFeatures.LockedMessage"/> gebildet.
/// </summary>
public sealed class ProFeatureLockedException : TreiberPilotException
{
    /// <summary>Initialisiert eine neue Instanz für die angegebene Pro-Funktion.</summary>
    public ProFeatureLockedException(ProFeature feature)
        : base(ProFeatures.LockedMessage(feature))
    {
        // The get-only Feature is set only here, so it always names the same feature the message
        // was built from. Callers can check this constant to learn which function is locked
        // instead of reading the message text.
        Feature = feature;
    }

    /// <summary>Konstante der gesperrten Pro-Funktion.</summary>
    public ProFeature Feature { get; }
}
