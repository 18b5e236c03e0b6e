namespace TreiberPilot.Diagnostics;

/// <summary>
/// the area a stop error points to
/// </summary>
public enum BugCheckArea
{
	/// <summary>
	/// Unknown is 0, the value of an unset field
	/// </summary>
	Unknown = 0,
	Driver = 1,
	Display = 2,
	Power = 3,
	Memory = 4,
	Storage = 5,
	Hardware = 6,
	System = 7,
	Usb = 8
}
