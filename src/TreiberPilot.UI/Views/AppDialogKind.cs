namespace TreiberPilot.UI.Views;

/// <summary>Wie ein <see cref="AppDialog"/> aussieht: Rückfrage, Hinweis oder Fehler.</summary>
public enum AppDialogKind
{
    Confirm,
    Information,
    Error,
}
