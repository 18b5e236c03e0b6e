namespace TreiberPilot.Core.Validation;

/// <summary>Prüft vom Benutzer gewählte Ordner, bevor TreiberPilot dort Dateien anlegt.</summary>
public static class PathValidator
{
    /// <summary>
    /// A data directory must be a fully qualified local or network path without invalid
    /// characters. The folder itself need not exist yet.
    /// </summary>
    public static bool IsValidDataDirectory(string path, out string? reason)
    {
        reason = null;
        if (string.IsNullOrWhiteSpace(path))
        {
            reason = "Es wurde kein Ordner angegeben.";
        }
        else if (path.IndexOfAny(Path.GetInvalidPathChars()) >= 0 || path.Contains('\0'))
        {
            reason = "Der Pfad enthält ungültige Zeichen.";
        }
        else if (!Path.IsPathFullyQualified(path))
        {
            reason = "Der Pfad muss vollständig angegeben werden, zum Beispiel D:\\TreiberPilot.";
        }
        else
        {
            try
            {
                _ = Path.GetFullPath(path);
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            {
                reason = "Der Pfad ist ungültig: " + ex.Message;
            }
        }

        return reason is null;
    }
}
