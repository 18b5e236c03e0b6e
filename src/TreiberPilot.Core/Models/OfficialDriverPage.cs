namespace TreiberPilot.Core.Models;

/// <summary>A vendor's official driver download page, tied to the detected hardware.</summary>
public sealed record OfficialDriverPage(string Vendor, string Url);
