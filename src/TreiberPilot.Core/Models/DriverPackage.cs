namespace TreiberPilot.Core.Models;

/// <summary>Ein installierter Treiber aus dem Windows-Treiberspeicher.</summary>
public sealed record DriverPackage
{
    /// <summary>Veroeffentlichter INF-Name, zum Beispiel oem12.inf.</summary>
    public string PublishedName { get; init; } = "";

    /// <summary>Urspruenglicher INF-Dateiname.</summary>
    public string? OriginalName { get; init; }

    public string? Provider { get; init; }
    public string? ClassName { get; init; }
    public Guid? ClassGuid { get; init; }
    public string? Version { get; init; }
    public DateTimeOffset? DriverDate { get; init; }
    public string? SignerName { get; init; }
    public bool IsExtension { get; init; }
}

/// <summary>Normalisierter Lesungsstatus aller Treiberpakete.</summary>
public sealed record DriverPackageReadResult
{
    /// <summary>Erstellt ein Lesungsergebnis.</summary>
    public DriverPackageReadResult(bool IsAvailable, IReadOnlyList<DriverPackage> Packages, string Message)
    {
        // Values are stored as passed, with no copying of the list and no null checks.
        this.IsAvailable = IsAvailable;
        this.Packages = Packages;
        this.Message = Message;
    }

    /// <summary>Gibt an, ob die Treiberpakete gelesen werden konnten.</summary>
    public bool IsAvailable { get; init; }

    /// <summary>Gefundene Treiberpakete oder leer bei nicht verfuegbarer Quelle.</summary>
    public IReadOnlyList<DriverPackage> Packages { get; init; }

    /// <summary>Nutzersichtbare Diagnose.</summary>
    public string Message { get; init; }

    /// <summary>Erstellt ein nicht verfuegbares Ergebnis.</summary>
    public static DriverPackageReadResult Unavailable(string message) =>
        new(false, [], message);

    /// <summary>Zerlegt das Ergebnis in seine Bestandteile.</summary>
    public void Deconstruct(out bool IsAvailable, out IReadOnlyList<DriverPackage> Packages, out string Message)
    {
        // The order matches the constructor parameters, so "var (ok, packages, message) = result"
        // unpacks the same three values the constructor takes.
        IsAvailable = this.IsAvailable;
        Packages = this.Packages;
        Message = this.Message;
    }
}
