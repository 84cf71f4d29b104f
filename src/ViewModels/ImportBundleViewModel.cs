/*
 * Imports an encrypted bundle. The user picks a bundle file and a destination folder through
 * dialogs and types a one-time key. ImportAsync checks these inputs, then passes the cleaned key
 * to SecureExportService.ImportBundleAsync along with a progress reporter and a cancellation
 * token. Cancel signals the token source created for the current import, and crypto failures are
 * turned into key or corruption messages.
 */
using System.IO;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Microsoft.Win32;

using EvlaVio.Core.Services;

namespace EvlaVio.UI.ViewModels;

public sealed partial class ImportBundleViewModel : BaseViewModel
{
    private readonly SecureExportService _export;
    private CancellationTokenSource? _cts;

    [ObservableProperty] private string _bundlePath = "";
    [ObservableProperty] private string _bundleKey  = "";
    [ObservableProperty] private string _destDir    = "";
    [ObservableProperty] private double _percent;
    [ObservableProperty] private string _currentFile = "";
    [ObservableProperty] private bool   _isImporting;
    [ObservableProperty] private bool   _importDone;

    public ImportBundleViewModel(SecureExportService export) => _export = export;

    [RelayCommand]
    private void BrowseBundle()
    {
        var dlg = new OpenFileDialog
        {
            Title      = "Select encrypted bundle",
            Filter     = "VaultNX Bundle|*.avb|All files|*.*",
            DefaultExt = "avb",
        };
        if (dlg.ShowDialog() == true) BundlePath = dlg.FileName;
    }

    [RelayCommand]
    private void BrowseDest()
    {
        var dlg = new OpenFolderDialog
        {
            Title = "Choose destination folder for extracted files",
        };
        if (dlg.ShowDialog() == true) DestDir = dlg.FolderName;
    }

    [RelayCommand]
    private async Task ImportAsync()
    {
        // Once an import has succeeded, this returns at once until ImportDone is set back to
        // false.
        if (ImportDone) return;

        if (string.IsNullOrWhiteSpace(BundlePath))
        { SetError("Select a .avb bundle file."); return; }
        if (string.IsNullOrWhiteSpace(BundleKey))
        { SetError("Enter the one-time key provided by the sender."); return; }
        // Spaces and hyphens are stripped first, so a key typed as sixteen hyphen-separated groups
        // of four hex characters (79 characters) becomes 64 contiguous characters.
        var cleanKey = System.Text.RegularExpressions.Regex.Replace(BundleKey, @"[\s\-]", "");
        if (cleanKey.Length != 64 || !System.Text.RegularExpressions.Regex.IsMatch(cleanKey, @"\A[0-9a-fA-F]{64}\Z"))
        { SetError("Key must be 64 hexadecimal characters (hyphens and spaces are allowed)."); return; }
        if (string.IsNullOrWhiteSpace(DestDir))
        { SetError("Choose a destination folder."); return; }

        ClearError();
        // A fresh token source is created for each import, so Cancel only affects the run that is
        // in progress.
        _cts        = new CancellationTokenSource();
        IsImporting = true;
        ImportDone  = false;
        Percent     = 0;
        StatusMessage = "";

        // Progress<T> is built here on the calling thread, so its callback posts back to that
        // context before it updates the bound properties.
        var progress = new Progress<(int Pct, string File)>(r =>
        {
            Percent     = r.Pct;
            CurrentFile = r.File;
        });

        try
        {
            await _export.ImportBundleAsync(BundlePath, cleanKey, DestDir, progress, _cts.Token);
            ImportDone    = true;
            StatusMessage = $"Bundle extracted successfully.";
            // The key is cleared only after success, so a failed attempt keeps it for correction.
            BundleKey     = "";
        }
        catch (OperationCanceledException) { StatusMessage = "Import cancelled."; }
        catch (System.Security.Cryptography.AuthenticationTagMismatchException)
        {
            // This handler must come before the CryptographicException one, because the
            // tag-mismatch type derives from it.
            SetError("Incorrect one-time key. The key does not match this bundle file. " +
                     "If the file was exported more than once, please use the latest key.");
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            SetError("Incorrect one-time key or corrupted bundle file. Please ensure the key matches the exported bundle.");
        }
        catch (Exception ex) { SetError(ErrorTranslator.Translate(ex, "importing bundle")); }
        finally { IsImporting = false; Percent = 0; }
    }

    /// <summary>
    /// Does nothing if no import has started yet.
    /// </summary>
    [RelayCommand]
    private void Cancel() => _cts?.Cancel();
}
