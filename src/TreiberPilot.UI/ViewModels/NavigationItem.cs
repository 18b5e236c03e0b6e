using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TreiberPilot.UI.ViewModels;

/// <summary>Ein Eintrag der Navigationsleiste.</summary>
/// <param name="Title">Anzeigename.</param>
/// <param name="Glyph">Symbol als Textzeichen.</param>
/// <param name="PageType">Zugehörige <see cref="PageViewModel"/>-Klasse.</param>
/// <param name="IsAvailable">Ob der Eintrag bedienbar ist.</param>
public sealed record NavigationItem(string Title, string Glyph, Type PageType, bool IsAvailable = true);
