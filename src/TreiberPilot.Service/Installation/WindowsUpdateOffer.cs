namespace TreiberPilot.Service.Installation;

/// <summary>Ein Treiberangebot, wie es die Suche des Windows Update Agent im Dienst gefunden hat.</summary>
public sealed record WindowsUpdateOffer(string UpdateId, string Title, string HardwareId, bool EulaAccepted, bool IsDownloaded);
