/*
 * Placeholder page for a feature that is not yet available, holding the title, glyph, planned
 * phase, description and feature list given by the derived class.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TreiberPilot.UI.ViewModels;

public abstract class PlannedFeatureViewModel : PageViewModel
{
    protected PlannedFeatureViewModel(string title, string glyph, int plannedPhase, string description, IReadOnlyList<string> plannedFeatures)
    {
        Title = title;
        Glyph = glyph;
        PlannedPhase = plannedPhase;
        Description = description;
        PlannedFeatures = plannedFeatures;
    }

    public override string Title { get; }
    public string Glyph { get; }
    public int PlannedPhase { get; }
    public string Description { get; }
    public IReadOnlyList<string> PlannedFeatures { get; }
    /// <summary>
    /// Phase 3 gives "Noch nicht verfügbar – geplant in Phase 3".
    /// </summary>
    public string AvailabilityText => $"Noch nicht verfügbar – geplant in Phase {PlannedPhase}";
}
