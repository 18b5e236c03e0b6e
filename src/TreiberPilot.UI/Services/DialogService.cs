using System.Diagnostics;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using TreiberPilot.UI.Views;
using WpfMessageBox = System.Windows.MessageBox;
using WpfBoxButton = System.Windows.MessageBoxButton;

namespace TreiberPilot.UI.Services;

/// <summary>Meldungs- und Dateidialoge hinter einer Schnittstelle – so lassen sich Dialoge in Tests ersetzen.</summary>
public interface IDialogService
{
    void ShowError(string title, string message);

    void ShowInfo(string title, string message);

    /// <summary>Ja/Nein-Rückfrage; <c>true</c> bei Ja.</summary>
    bool Confirm(string title, string message);

    /// <summary>Ordnerdialog; <c>null</c> bei Abbruch.</summary>
    string? SelectFolder(string title, string? initialDirectory = null);

    /// <summary>Dateidialog; <c>null</c> bei Abbruch.</summary>
    string? SelectFile(string title, string filter);

    /// <summary>Öffnet den Ordner im Explorer.</summary>
    void OpenFolder(string path);

    /// <summary>Öffnet eine Webseite im Standardbrowser (nur https).</summary>
    void OpenWebPage(Uri uri);

    /// <summary>
    /// Kopiert Text in die Zwischenablage. <c>true</c> bei Erfolg; bleibt sie nach einigen
    /// kurzen Neuversuchen belegt, kommt <c>false</c> zurück.
    /// </summary>
    bool CopyToClipboard(string text);
}

/// <summary>
/// Message dialogs go through AppDialog. The file and folder dialogs are owned by the main window.
/// </summary>
public sealed class DialogService : IDialogService
{
    public void ShowError(string title, string message)
        => AppDialog.Show(title, message, AppDialogKind.Error);

    public void ShowInfo(string title, string message)
        => AppDialog.Show(title, message, AppDialogKind.Information);

    public bool Confirm(string title, string message)
        => AppDialog.Show(title, message, AppDialogKind.Confirm, "Ja", "Nein");

    public string? SelectFolder(string title, string? initialDirectory)
    {
        var dialog = new OpenFolderDialog { Title = title, Multiselect = false };
        // A blank or no longer existing start folder is ignored, and the dialog opens at its own
        // default location.
        if (!string.IsNullOrWhiteSpace(initialDirectory) && Directory.Exists(initialDirectory))
        {
            dialog.InitialDirectory = initialDirectory;
        }

        // ShowDialog returns bool?, and only an explicit true counts. Cancel or closing the dialog
        // yields null.
        return dialog.ShowDialog(Owner()) == true ? dialog.FolderName : null;
    }

    public string? SelectFile(string title, string filter)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Title = title, Filter = filter, Multiselect = false, CheckFileExists = true };
        return dialog.ShowDialog(Owner()) == true ? dialog.FileName : null;
    }

    public void OpenFolder(string path)
    {
        // Only fully qualified, existing folders are passed on. A relative path would otherwise
        // resolve against the working directory.
        if (!Path.IsPathFullyQualified(path) || !Directory.Exists(path))
        {
            ShowError("Ordner nicht gefunden", $"Der Ordner existiert nicht:\n{path}");
            return;
        }

        // Den Explorer aus dem Windows-Ordner starten; der Pfad geht als eigenes Argument mit.
        var startInfo = new ProcessStartInfo
        {
            FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"),
            UseShellExecute = false
        };
        // ArgumentList passes the path as one argument, so spaces need no manual quoting. With
        // UseShellExecute off, the path is never interpreted by the shell.
        startInfo.ArgumentList.Add(path);
        // The process handle is released at once, and nothing waits for the Explorer window.
        using var _ = Process.Start(startInfo);
    }

    public void OpenWebPage(Uri uri)
    {
        ArgumentNullException.ThrowIfNull(uri);

        // Es wird nur https geöffnet – kein Skript, kein lokales Programm.
        if (!uri.IsAbsoluteUri || uri.Scheme != Uri.UriSchemeHttps)
        {
            ShowError("Adresse nicht erlaubt", $"Es werden nur sichere Webadressen (https) geöffnet:\n{uri}");
            return;
        }

        try
        {
            // Only here is the shell used, so the https address opens with its registered default
            // handler.
            using var _ = Process.Start(new ProcessStartInfo { FileName = uri.AbsoluteUri, UseShellExecute = true })!;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // A Win32Exception means no handler could be started. It is reported to the user
            // instead of propagating.
            ShowError("Browser nicht verfügbar", $"Die Seite konnte nicht geöffnet werden. Adresse:\n{uri}");
        }
    }

    public bool CopyToClipboard(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        // Ein anderes Programm kann die Zwischenablage kurz belegt halten (CLIPBRD_E_CANT_OPEN).
        // Ein paar knappe Neuversuche, dann Rückmeldung.
        for (var attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                // "true": der Text bleibt nach dem Schließen der Anwendung in der Zwischenablage.
                System.Windows.Clipboard.SetDataObject(text, true);
                return true;
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                Thread.Sleep(60);
            }
        }

        return false;
    }

    /// <summary>
    /// Without a main window, a new unshown window serves as owner.
    /// </summary>
    private static Window Owner() => System.Windows.Application.Current.MainWindow ?? new Window();
}
