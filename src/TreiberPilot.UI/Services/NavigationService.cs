/*
 * Resolves page view models from the service provider and keeps the current one. Each switch
 * deactivates the old page, sets CurrentPage, raises Navigated, and only then awaits the new
 * page's activation.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using TreiberPilot.UI.ViewModels;

namespace TreiberPilot.UI.Services;

/// <summary>Schaltet zwischen Seiten um. Jede Seite kommt aus dem Dienstanbieter.</summary>
public sealed class NavigationService : INavigationService
{
    private readonly IServiceProvider _services;
    private readonly ILogger<NavigationService> _logger;

    public NavigationService(IServiceProvider services, ILogger<NavigationService> logger)
    {
        _services = services;
        _logger = logger;
    }

    public PageViewModel? CurrentPage { get; private set; }

    public event EventHandler<PageViewModel>? Navigated;

    public Task NavigateToAsync<TPage>() where TPage : PageViewModel
        => NavigateToAsync(typeof(TPage));

    public async Task NavigateToAsync(Type pageType)
    {
        ArgumentNullException.ThrowIfNull(pageType);

        // Rejects any type that is not a PageViewModel before asking the provider, so the cast
        // below cannot fail for such types.
        if (!typeof(PageViewModel).IsAssignableFrom(pageType))
        {
            throw new ArgumentException($"{pageType.Name} ist keine Seite.", nameof(pageType));
        }

        var page = (PageViewModel)_services.GetRequiredService(pageType);
        // When the provider returns the same instance as the current page, nothing happens: the
        // page is neither deactivated nor activated again. An instance that is new on each request
        // always counts as a switch.
        if (ReferenceEquals(page, CurrentPage))
        {
            return;
        }

        CurrentPage?.Deactivate();
        CurrentPage = page;

        _logger.LogDebug("Navigation zu {Page}.", pageType.Name);
        // Handlers run with CurrentPage already set and before ActivateAsync has been awaited.
        Navigated?.Invoke(this, page);

        await page.ActivateAsync();
    }
}
