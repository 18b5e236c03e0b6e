/*
 * Exception that carries the database path and the list of problems found. If no inner exception
 * is given, it builds an InvalidDataException whose message joins the problems with "; ", so ["a",
 * "b"] becomes "a; b".
 */
namespace TreiberPilot.Core.Exceptions;

public sealed class DatabaseCorruptedException : TreiberPilotException
{
    /// <summary>
    /// The message states that the file was not changed, so throw this only when nothing has been
    /// written to it.
    /// </summary>
    public DatabaseCorruptedException(string databasePath, IReadOnlyList<string> problems, Exception? innerException = null)
        : base(
            $"Die Datenbank '{databasePath}' ist beschädigt und wurde nicht verändert.",
            innerException ?? new InvalidDataException(string.Join("; ", problems)))
    {
        DatabasePath = databasePath;
        Problems = problems;
    }

    public string DatabasePath { get; }
    public IReadOnlyList<string> Problems { get; }
}
