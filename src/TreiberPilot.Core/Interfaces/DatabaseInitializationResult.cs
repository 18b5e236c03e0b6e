namespace TreiberPilot.Core.Interfaces;

/// <summary>
/// Ergebnis von <see cref="IDatabaseInitializer.InitializeAsync"/>: ob die Datei neu angelegt
/// wurde, welche Schema-Version vor/nach dem Lauf galt (0 = frisch oder noch nie protokolliert) und ob
/// vor der Migration eine Sicherung angelegt wurde.
/// </summary>
public sealed record DatabaseInitializationResult(
    string DatabasePath,
    bool CreatedNew,
    int PreviousSchemaVersion,
    int CurrentSchemaVersion,
    string? BackupPath);
