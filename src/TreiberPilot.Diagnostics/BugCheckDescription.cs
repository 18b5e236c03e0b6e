/*
 * Catalog record pairing a stop code with name, explanation and area.
 */
namespace TreiberPilot.Diagnostics;

public sealed record BugCheckDescription(uint Code, string Name, string Explanation, BugCheckArea Area);
