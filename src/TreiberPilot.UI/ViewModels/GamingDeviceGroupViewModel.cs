namespace TreiberPilot.UI.ViewModels;

/// <summary>Eine Gruppe von Gaming-Geraeten mit Hinweistext, falls die Gruppe leer ist.</summary>
public sealed record GamingDeviceGroupViewModel(string Title, string Glyph, IReadOnlyList<GamingDeviceViewModel> Devices, string EmptyText)
{
    /// <summary>True, wenn die Gruppe keine Geraete enthaelt.</summary>
    public bool IsEmpty => Devices.Count == 0;
}
