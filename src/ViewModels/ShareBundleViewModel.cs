using System.IO;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Microsoft.Win32;

using EvlaVio.Core.Models;
using EvlaVio.Core.Services;

namespace EvlaVio.UI.ViewModels;

/// <summary>Exports the chosen vault files into one encrypted bundle and shows its one-time key.</summary>
public sealed partial class ShareBundleViewModel : BaseViewModel
{
    private readonly SecureExportService _export;
    private CancellationTokenSource? _cts;

    [ObservableProperty] private string _bundlePath = "";
    [ObservableProperty] private string _bundleKey = "";
    [ObservableProperty] private double _percent;
    [ObservableProperty] private string _currentFile = "";
    [ObservableProperty] private bool _isExporting;

    public ShareBundleViewModel(SecureExportService export, List<VaultEntry> files)
    {
        _export = export;
        Files = files;
    }

    public List<VaultEntry> Files { get; }

    [RelayCommand]
    private async Task ExportAsync()
    {
        var dlg = new SaveFileDialog
        {
            Title = "Save encrypted bundle",
            Filter = "VaultNX Bundle|*.avb",
            DefaultExt = "avb",
            FileName = Files.Count == 1 ? Path.GetFileNameWithoutExtension(Files[0].Name) + ".avb" : "bundle.avb",
        };
        if (dlg.ShowDialog() != true) return;

        BundlePath = dlg.FileName;
        BundleKey = "";
        ClearError();
        _cts = new CancellationTokenSource();
        IsExporting = true;
        var progress = new Progress<(int Pct, string File)>(r =>
        {
            Percent = r.Pct;
            CurrentFile = r.File;
        });
        try
        {
            BundleKey = await Task.Run(() => _export.ExportAsync(Files, BundlePath, progress, _cts.Token));
            StatusMessage = "Bundle saved. Send the file and the key to the recipient by different channels.";
        }
        catch (OperationCanceledException) { StatusMessage = "Export cancelled."; }
        catch (Exception ex) { SetError(ErrorTranslator.Translate(ex, "exporting bundle")); }
        finally { IsExporting = false; }
    }

    [RelayCommand]
    private void CopyKey()
    {
        if (BundleKey.Length == 0) return;
        App.CopySecretToClipboard(BundleKey);
        StatusMessage = "Key copied to the clipboard.";
    }

    [RelayCommand]
    private void Cancel() => _cts?.Cancel();
}
