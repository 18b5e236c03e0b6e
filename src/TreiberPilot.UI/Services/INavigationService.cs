using TreiberPilot.UI.ViewModels;

namespace TreiberPilot.UI.Services;

/// <summary>Schaltet zwischen den Seiten des Hauptfensters um.</summary>
public interface INavigationService
{
    PageViewModel? CurrentPage { get; }

    event EventHandler<PageViewModel>? Navigated;

    Task NavigateToAsync<TPage>() where TPage : PageViewModel;

    Task NavigateToAsync(Type pageType);
}
