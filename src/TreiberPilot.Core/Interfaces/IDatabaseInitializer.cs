/*
 * Single asynchronous entry point that sets up the database and returns an initialization result.
 */
namespace TreiberPilot.Core.Interfaces;

public interface IDatabaseInitializer
{
    Task<DatabaseInitializationResult> InitializeAsync(CancellationToken cancellationToken);
}
