/*
 * Base for navigable pages that supplies a title and an activation lifecycle. Each activation
 * cancels the previous one and runs the page's loading logic with its own cancellation token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
namespace TreiberPilot.UI.ViewModels;

public abstract class PageViewModel : ObservableObject
{
    private CancellationTokenSource? _activationCts;

    public abstract string Title { get; }

    public async Task ActivateAsync()
    {
        // Cancels an earlier activation that may still be loading before the new one starts.
        Deactivate();
        var cts = new CancellationTokenSource();
        _activationCts = cts;
        try
        {
            await OnNavigatedToAsync(cts.Token);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            // Der Nutzer hat weitergeklickt – die Ladelogik der Seite wird nicht zu Ende ausgeführt.
        }
    }

    public void Deactivate()
    {
        // The atomic swap lets only one caller take the source, so it is cancelled and disposed
        // once.
        var cts = Interlocked.Exchange(ref _activationCts, null);
        if (cts is null) return;
        cts.Cancel();
        cts.Dispose();
    }

    /// <summary>
    /// Pages without loading logic complete at once.
    /// </summary>
    protected virtual Task OnNavigatedToAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
