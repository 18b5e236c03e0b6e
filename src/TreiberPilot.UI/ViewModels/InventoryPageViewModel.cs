using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.Core.Models;

namespace TreiberPilot.UI.ViewModels;

/// <summary>
/// Gemeinsamer Kern der Seiten, die Hardware anzeigen — Hardware,
/// Geräte-Manager, Gaming. Sie alle laden den aktuellen
/// Bestand und zeigen ihn auf je eigene Art; das Laden, die
/// Fehlermeldung und das Nachladen liegen aber an einer Stelle statt
/// dreimal.
/// </summary>
public abstract partial class InventoryPageViewModel : PageViewModel
{
    private readonly ILogger _logger;
    private DeviceInventory? _shown;

    protected InventoryPageViewModel(
        IHardwareInventoryService inventory, ILogger logger)
    {
        Inventory = inventory;
        _logger = logger;
    }

    protected IHardwareInventoryService Inventory { get; }

    [ObservableProperty]
    public partial bool IsLoading { get; set; }

    [ObservableProperty]
    public partial string? ErrorMessage { get; set; }

    /// <summary>
    /// Zeitpunkt der letzten Erkennung als fertige Zeile, in Ortszeit.
    /// </summary>
    [ObservableProperty]
    public partial string LastDetectedText { get; set; } = "";

    /// <summary>Erneut erkennen — auch so unmittelbar nach <c>OnNavigatedToAsync</c> möglich.</summary>
    [RelayCommand]
    private Task RefreshAsync(CancellationToken cancellationToken) =>
        LoadAsync(force: true, cancellationToken);

    protected override Task OnNavigatedToAsync(CancellationToken cancellationToken) =>
        LoadAsync(force: false, cancellationToken);

    private async Task LoadAsync(bool force, CancellationToken cancellationToken)
    {
        // Was schon dasteht und nicht durch einen Klick weggeworfen
        // wird, lässt sich nicht wieder wegladen.
        if (!force)
        {
            var current = Inventory.Current;
            // Skips only when the service still holds the very instance already applied; a new
            // inventory object is applied even if its contents are equal.
            if (current is not null && ReferenceEquals(current, _shown))
            {
                return;
            }
        }

        IsLoading = true;
        // Clears the previous error so a stale message doesn't remain beside new data.
        ErrorMessage = null;

        try
        {
            var inventory = force
                ? await Inventory.RefreshAsync(cancellationToken)
                : await Inventory.GetOrRefreshAsync(cancellationToken);
            Apply(inventory);
            // Recorded only after Apply returns. If Apply throws, the next navigation loads again
            // instead of skipping.
            _shown = inventory;
            // Format "g" gives short date plus short time in the current culture.
            LastDetectedText = string.Create(
                    CultureInfo.CurrentCulture,
                    $"Erkannt am {inventory.DetectedAt.ToLocalTime():g}");
        }
        catch (OperationCanceledException)
        {
            // Cancellation is passed to the caller rather than logged or shown as an error. The
            // finally block still resets IsLoading.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Hardwareerkennung fehlgeschlagen.");
            // The previously applied inventory and LastDetectedText stay visible.
            ErrorMessage =
                "Die Geräte konnten nicht ermittelt werden. Details stehen im Protokoll.";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>Macht den frischen Bestand auf der Seite sichtbar.</summary>
    protected abstract void Apply(DeviceInventory inventory);
}
