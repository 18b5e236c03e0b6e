namespace TreiberPilot.Licensing;

/// <summary>Hält die Aktivierung dieses PCs und schützt den Aktivierungs-Token.</summary>
public interface ILicenseStore
{
    /// <summary>The stored activation, or null when none is stored or it cannot be read.</summary>
    StoredLicense? Load();

    void Save(StoredLicense license);

    /// <summary>Removes the stored activation; nothing stored is not an error.</summary>
    void Delete();

    /// <summary>Protects the activation token for the current Windows user.</summary>
    string Protect(string token);

    /// <summary>The token behind <see cref="Protect" />, or null when it cannot be unprotected here.</summary>
    string? Unprotect(string protectedToken);
}
