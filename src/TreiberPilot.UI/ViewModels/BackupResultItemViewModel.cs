using TreiberPilot.Core.Models;

namespace TreiberPilot.UI.ViewModels;

/// <summary>
/// Ergebniszeile für den Backup-Ablauf: eine von der Kernschicht gelieferte
/// <see cref="BackupItemResult" /> an die Anzeige durchgereicht.
/// </summary>
public sealed record BackupResultItemViewModel(BackupItemResult Item)
{
    /// <summary>
    /// Name and Message pass through unchanged. ScanKind and StateLabel show every state other than
    /// Succeeded and Failed as neutral "Übersprungen".
    /// </summary>
    public string Name => Item.DeviceName;

    public string Message => Item.Message;

    /// <summary>Anzeigeklasse: Ok, Problem oder — beim Überspringen — Neutral.</summary>
    public string ScanKind => Item.State switch
    {
        BackupItemState.Succeeded => "Ok",
        BackupItemState.Failed => "Problem",
        _ => "Neutral"
    };

    /// <summary>Statusetikett des Ablaufs.</summary>
    public string StateLabel => Item.State switch
    {
        BackupItemState.Succeeded => "Gesichert",
        BackupItemState.Failed => "Fehlgeschlagen",
        _ => "Übersprungen"
    };
}
