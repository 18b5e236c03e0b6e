/*
 * Wraps one imported offline package together with the matching local driver entry, if there is
 * one, for display and installation. The initial message explains when no matching device exists.
 * SetVerification replaces the checks and message after a re-check on this PC, and
 * SetInstallResult stores the outcome. Both feed Badge and whether the install command can run,
 * while the install itself is delegated to the page view model.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TreiberPilot.Core.Enums;
using TreiberPilot.Core.Models;

namespace TreiberPilot.UI.ViewModels;

public sealed partial class OfflineImportItemViewModel : ObservableObject
{
    private readonly OfflineModeViewModel _page;
    public OfflineImportItemViewModel(OfflineImportedPackage package,DriverEntry? target,OfflineModeViewModel page)
    {
        Package=package;Target=target;_page=page;
        // Without a package path the package's own message is kept. With a path but no target, the
        // text explains that nothing will be installed.
        Message=package.PackagePath is null?package.Message
            :target is null?"In diesem PC ist kein passendes Gerät angeschlossen – das Paket wird nicht installiert."
            :package.Message;
    }
    public OfflineImportedPackage Package{get;}
    public DriverEntry? Target{get;}
    public ObservableCollection<PackageCheckItemViewModel> Checks{get;}=[];
    /// <summary>
    /// Prefers the name of the device found on this PC over the name recorded in the package.
    /// </summary>
    public string Name=>Target?.Device.DeviceName??Package.Item.DeviceName;
    public string VersionText=>Package.Item.VendorVersion is {Length:>0}?$"{Package.Item.VendorVersion} ({Package.Item.Version})":Package.Item.Version;
    public string DetailsText=>Target is null?$"{Package.Item.Source} · Version {VersionText} · kein passendes Gerät in diesem PC":$"{Package.Item.Source} · Version {VersionText} · aktuell aktiv: {Target.Driver?.Version??"kein Treiber"}";
    [ObservableProperty]private string message=string.Empty;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(Badge))][NotifyCanExecuteChangedFor(nameof(InstallCommand))]private bool isVerified;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(Badge))][NotifyCanExecuteChangedFor(nameof(InstallCommand))]private InstallationResult? installResult;
    public bool HasChecks=>Checks.Count>0;
    /// <summary>
    /// An install result ranks first, and success with a required restart shows "Neustart nötig".
    /// Next comes successful verification, then "Nicht nutzbar" when the path or target is missing.
    /// Any other unverified package, including one not yet checked, shows as a failed check.
    /// </summary>
    public StatusBadgeViewModel Badge=>InstallResult is {} result?(result.Outcome switch{OperationOutcome.Succeeded=>new("Ok",result.Restart==RestartRequirement.Required?"Neustart nötig":"Installiert"),OperationOutcome.PartiallySucceeded=>new("Check","Bitte prüfen"),_=>new StatusBadgeViewModel("Problem","Nicht installiert")}):IsVerified?new StatusBadgeViewModel("Ok","Geprüft"):Package.PackagePath is null||Target is null?new StatusBadgeViewModel("Problem","Nicht nutzbar"):new("Problem","Prüfung nicht bestanden");
    internal void SetVerification(PackageVerification verification)
    {
        Checks.Clear();foreach(var check in verification.Checks)Checks.Add(new PackageCheckItemViewModel(check));
        IsVerified=verification.IsTrusted;
        Message=verification.IsTrusted?"Auf diesem PC erneut geprüft und freigegeben.":"Die erneute Prüfung auf diesem PC ist nicht bestanden – das Paket wird nicht installiert.";
        // HasChecks is computed from the collection, which raises no property change of its own,
        // so it is announced here.
        OnPropertyChanged(nameof(HasChecks));
    }
    internal void SetInstallResult(InstallationResult result){InstallResult=result;Message=result.Message;}
    [RelayCommand(CanExecute=nameof(CanInstall))]private Task InstallAsync()=>_page.InstallAsync(this);
    /// <summary>
    /// Installing requires a trusted re-check, a target, a package path, an available service and a
    /// page able to run. A failed or partial result allows another attempt, while a success blocks
    /// it.
    /// </summary>
    private bool CanInstall()=>IsVerified&&Target is not null&&Package.PackagePath is not null&&_page.ServiceAvailable&&_page.CanRun&&InstallResult?.Outcome is not OperationOutcome.Succeeded;
}
