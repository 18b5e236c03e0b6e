namespace TreiberPilot.UI.ViewModels;

/// <summary>
/// Eine Pro-Funktion und ihr Stand.
/// </summary>
public sealed record ProFeatureRow(string Name, StatusBadgeViewModel Badge);
