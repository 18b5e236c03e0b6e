/*
 * Database upkeep: an integrity check that returns a list of problem texts, and a backup into a
 * given directory labelled with a reason.
 */
namespace TreiberPilot.Core.Interfaces;

public interface IDatabaseMaintenance
{
    Task<IReadOnlyList<string>> CheckIntegrityAsync(CancellationToken cancellationToken);

    Task<string> CreateBackupAsync(
        string targetDirectory,
        string reason,
        CancellationToken cancellationToken);
}
