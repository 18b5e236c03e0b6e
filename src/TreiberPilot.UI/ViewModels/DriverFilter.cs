namespace TreiberPilot.UI.ViewModels;

/// <summary>Welche Treiber die Treiberliste zeigt.</summary>
public enum DriverFilter
{
    All,
    Updates,
    Current,
    Missing,
    Error,
    Unclear,
    ThirdParty,
    Inbox,
    Watched,
}
