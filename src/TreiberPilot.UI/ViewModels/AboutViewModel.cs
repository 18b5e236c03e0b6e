/*
 * Collects the read-only details an About page shows: version text and build type from IAppInfo,
 * runtime and operating system text from RuntimeInformation, the data and log folder paths from
 * IAppPaths, and a fixed list of third-party licenses. Values set in the constructor never change,
 * while Runtime, OperatingSystem and both directory properties are read anew on each get. Two
 * relay commands pass the folder paths to the dialog service to open them.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using CommunityToolkit.Mvvm.Input;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.UI.Services;

namespace TreiberPilot.UI.ViewModels;

/// <summary>
/// One row of the license list; License may name several licenses joined by a slash.
/// </summary>
public sealed record ThirdPartyComponent(string Name, string License);

/// <summary>
/// Page model for the About view.
/// </summary>
public sealed partial class AboutViewModel : PageViewModel
{
    private readonly IAppPaths _paths;
    private readonly IDialogService _dialogs;

    /// <summary>
    /// Built once per view model instance and never changed afterwards.
    /// </summary>
    public IReadOnlyList<ThirdPartyComponent> Components { get; } = new[]
    {
        new ThirdPartyComponent(".NET / WPF / Microsoft.Extensions.*", "MIT"),
        new ThirdPartyComponent("Microsoft.Data.Sqlite / SQLite", "MIT / Public Domain"),
        new ThirdPartyComponent("CommunityToolkit.Mvvm", "MIT"),
        new ThirdPartyComponent("Dapper", "Apache-2.0"),
        new ThirdPartyComponent("Serilog", "Apache-2.0"),
        new ThirdPartyComponent("NSec.Cryptography / libsodium", "MIT / ISC"),
    };

    public AboutViewModel(IAppInfo appInfo, IAppPaths paths, IDialogService dialogs)
    {
        _paths = paths;
        _dialogs = dialogs;
        Version = appInfo.InformationalVersion;
        // The German label and IsDevelopmentBuild come from the same flag, so they always agree.
        BuildType = appInfo.IsDevelopmentBuild
            ? "Entwicklungsbuild – nicht signiert. Nicht für die öffentliche Verteilung bestimmt."
            : "Signierter Release-Build";
        IsDevelopmentBuild = appInfo.IsDevelopmentBuild;
    }

    public override string Title => "Über TreiberPilot";

    public string Version { get; }

    public string BuildType { get; }

    public bool IsDevelopmentBuild { get; }

    public string Runtime => RuntimeInformation.FrameworkDescription;

    public string OperatingSystem =>
        $"{RuntimeInformation.OSDescription} ({RuntimeInformation.OSArchitecture})";

    public string DataDirectory => _paths.Root;

    public string LogsDirectory => _paths.LogsDirectory;

    /// <summary>
    /// The toolkit source generator turns this method into an OpenDataDirectoryCommand property,
    /// which is why the class is partial.
    /// </summary>
    [RelayCommand]
    private void OpenDataDirectory() => _dialogs.OpenFolder(_paths.Root);

    [RelayCommand]
    private void OpenLogsDirectory() => _dialogs.OpenFolder(_paths.LogsDirectory);
}
