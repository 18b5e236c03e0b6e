using System.Globalization;

namespace TreiberPilot.DriverEngine;

/// <summary>
/// Vergleich von Treiberversionen. Gerätetreiber sind meist vierstellig („10.0.19041.3636“);
/// fehlende Stellen zählen als 0. Ein Text, der sich nicht eindeutig als Versionsnummer
/// lesen lässt, ergibt bewusst „nicht vergleichbar“ – niemals ein geratenes Ergebnis.
/// </summary>
public static class DriverVersionComparer
{
    /// <summary>Zerlegt eine Versionsnummer in numerische Teile oder meldet sie als unlesbar.</summary>
    public static bool TryParse(string? version, out ulong[] parts)
    {
        parts = Array.Empty<ulong>();
        if (string.IsNullOrWhiteSpace(version))
            return false;

        var pieces = version.Trim().Split('.');
        // More than four parts is unreadable. "1..2" splits into an empty part and is rejected
        // below.
        if (pieces.Length is < 1 or > 4)
            return false;

        var parsed = new ulong[4];
        for (var i = 0; i < pieces.Length; i++)
        {
            var piece = pieces[i].Trim();
            // Jede Versionszahl besteht aus mindestens einer Ziffer; leere Felder gelten als unlesbar.
            if (piece.Length == 0 || !piece.All(char.IsAsciiDigit) || !ulong.TryParse(piece, NumberStyles.None, CultureInfo.InvariantCulture, out parsed[i]))
                return false;
        }

        parts = parsed;
        return true;
    }

    /// <returns>
    /// Negativ, wenn <paramref name="left"/> älter ist, 0 bei gleicher Version, positiv wenn
    /// neuer. <c>null</c>, wenn einer der Werte nicht zuverlässig vergleichbar ist.
    /// </returns>
    public static int? Compare(string? left, string? right)
    {
        if (!TryParse(left, out var a) || !TryParse(right, out var b))
            return null;

        for (var i = 0; i < 4; i++)
        {
            // Parts compare as numbers, so "10.0.9" is older than "10.0.10", unlike an ordinal
            // string compare.
            var step = a[i].CompareTo(b[i]);
            if (step != 0)
                return step;
        }

        return 0;
    }

    /// <summary>Ist <paramref name="candidate"/> sicher neuer als <paramref name="installed"/>?</summary>
    public static bool IsNewer(string? candidate, string? installed) => Compare(candidate, installed) is > 0;
}
