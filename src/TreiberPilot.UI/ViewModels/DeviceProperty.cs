namespace TreiberPilot.UI.ViewModels;

/// <summary>A property → value row of the device details page.</summary>
public sealed record DeviceProperty(string Label, string Value);
