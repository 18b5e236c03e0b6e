/*
 * Wraps one hardware device on the offline mode page, turning its installed driver and an optional
 * driver offer into display texts, a status badge and a download command. The download itself is
 * delegated to the page view model. BeginDownload and SetDownloadResult clear and fill the item's
 * download state around a download. Changing Offer or PackagePath raises change notifications for
 * the computed properties that depend on them and re-evaluates whether the download command can
 * run.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TreiberPilot.Core.Enums;
using TreiberPilot.Core.Models;

namespace TreiberPilot.UI.ViewModels;

public sealed partial class OfflineDeviceItemViewModel : ObservableObject
{
    private readonly OfflineModeViewModel _page;
    public OfflineDeviceItemViewModel(HardwareDevice device,ReportDevice reportDevice,ManufacturerSourceMetadata manufacturer,OfflineModeViewModel page)
    {Device=device;ReportDevice=reportDevice;Manufacturer=manufacturer;_page=page;}
    public HardwareDevice Device{get;}
    public ReportDevice ReportDevice{get;}
    public ManufacturerSourceMetadata Manufacturer{get;}
    public ObservableCollection<PackageCheckItemViewModel> Checks{get;}=[];
    public string Name=>Device.DeviceName;
    /// <summary>
    /// Joins up to three parts: version "1.2", provider "P" and error code 28 give "Installiert:
    /// 1.2 (P) · Problemcode 28". A null or empty version gives "Kein Treiber installiert", and the
    /// provider is still appended if present.
    /// </summary>
    public string InstalledText=>(Device.DriverVersion is {Length:>0}?$"Installiert: {Device.DriverVersion}":"Kein Treiber installiert")
        +(Device.DriverProvider is {Length:>0}?$" ({Device.DriverProvider})":"")+(Device.ErrorCode is>0?$" · Problemcode {Device.ErrorCode}":"");
    /// <summary>
    /// The dependents listed here are computed rather than stored, so without these notifications
    /// the UI would keep showing the old offer text, comparison and badge.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(HasOffer),nameof(OfferText),nameof(ComparisonText),nameof(Badge),nameof(ShowManufacturerLink),nameof(ShowDownloadButton))][NotifyCanExecuteChangedFor(nameof(DownloadCommand))]private DriverCandidate? offer;
    public bool HasOffer=>Offer is not null;
    public string OfferText=>Offer is null?"":(Offer.VendorVersion is {Length:>0}?$"{Offer.VendorVersion} ({Offer.Version})":Offer.Version);
    public string ComparisonText=>Offer is null?"":$"{Compare()} · Angebot von {Offer.Source}: {OfferText}";
    private string Compare()
    {
        if(!Version.TryParse(Offer?.Version,out var offered)||!Version.TryParse(Device.DriverVersion,out var installed))return string.IsNullOrEmpty(Device.DriverVersion)?"Treiber fehlt":"Version nicht vergleichbar";
        return offered>installed?"Neuer":offered==installed?"Gleiche Version":"Älter als installiert";
    }
    /// <summary>
    /// The order sets priority: a stored package wins, then a missing offer is a problem. An offer
    /// is marked Ok only when it is newer or no driver is installed; equal, older or unparseable
    /// versions stay neutral.
    /// </summary>
    public StatusBadgeViewModel Badge=>PackagePath is not null?new StatusBadgeViewModel("Ok","Geprüft"):Offer is null?new StatusBadgeViewModel("Problem","Problem"):Compare() is "Neuer" or "Treiber fehlt"?new StatusBadgeViewModel("Ok","Angebot"):new StatusBadgeViewModel("Neutral","Angebot");
    public bool ShowManufacturerLink=>Offer is null&&Manufacturer is not null;
    public string ManufacturerLinkText=>Manufacturer is null?"":$"Kein automatisches Angebot – Treiber auf der Seite von {Manufacturer.Manufacturer} suchen";
    [ObservableProperty]private bool isDownloading;
    public bool ShowDownloadButton=>Offer is not null&&PackagePath is null;
    /// <summary>
    /// Setting a path hides the download button and disables the command, so a verified package is
    /// not downloaded again.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(Badge),nameof(ShowDownloadButton))][NotifyCanExecuteChangedFor(nameof(DownloadCommand))]private string? packagePath;
    [ObservableProperty]private string? downloadResultText;
    [ObservableProperty]private string downloadResultKind="Neutral";
    [RelayCommand(CanExecute=nameof(CanDownload))]private Task DownloadAsync()=>_page.DownloadAsync(this);
    /// <summary>
    /// The toolkit re-evaluates this automatically only when Offer or PackagePath change.
    /// </summary>
    private bool CanDownload()=>Offer?.DownloadUri is not null&&PackagePath is null&&_page.CanRun;
    /// <summary>
    /// Resets the previous attempt's checks and text so that stale results do not show while
    /// downloading.
    /// </summary>
    internal void BeginDownload(){Checks.Clear();DownloadResultText=null;IsDownloading=true;}
    internal void SetDownloadResult(DownloadResult result)
    {
        IsDownloading=false;
        // Checks are listed for every outcome. A result without verification adds none.
        foreach(var check in result.Verification?.Checks??[])Checks.Add(new PackageCheckItemViewModel(check));
        switch(result.Outcome)
        {
            case OperationOutcome.Succeeded:
                PackagePath=result.PackagePath;DownloadResultKind="Ok";
                DownloadResultText="Geprüft und freigegeben – das Paket kann übertragen werden.";break;
            case OperationOutcome.Cancelled:
                DownloadResultKind="Neutral";
                DownloadResultText="Download abgebrochen. Beim nächsten Versuch wird an derselben Stelle weitergeladen.";break;
            // Every outcome other than success or cancellation, including partial success, is
            // shown as a problem with the result's own error text if present.
            default:DownloadResultKind="Problem";DownloadResultText=result.ErrorMessage??"Der Download ist fehlgeschlagen.";break;
        }
    }
}
