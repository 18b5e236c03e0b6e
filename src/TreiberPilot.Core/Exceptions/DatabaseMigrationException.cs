/*
 * Exception for a failed migration that keeps the version number and a backup path. The migration
 * name appears only in the message and is not stored as a property.
 */
namespace TreiberPilot.Core.Exceptions;

public sealed class DatabaseMigrationException : TreiberPilotException
{
    /// <summary>
    /// The inner exception is required here, unlike DatabaseCorruptedException, so the original
    /// failure always travels with this exception.
    /// </summary>
    public DatabaseMigrationException(int version, string name, string backupPath, Exception innerException)
        : base(
            $"Migration {version} ({name}) ist fehlgeschlagen und wurde zurückgerollt.",
            innerException)
    {
        Version = version;
        BackupPath = backupPath;
    }

    public int Version { get; }
    public string BackupPath { get; }
}
