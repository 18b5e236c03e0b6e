namespace TreiberPilot.UI.ViewModels;

/// <summary>Die Farbstufen der Statusplaketten; die Ansichten lesen sie als Text.</summary>
public enum StatusKind
{
    Ok,
    Neutral,
}
