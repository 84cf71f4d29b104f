using CommunityToolkit.Mvvm.ComponentModel;

namespace EvlaVio.UI.ViewModels;

public enum QuickAccessMode { None, Starred, Recent }

public enum EntrySortField { Name, DateModified, Size, Type }

public enum EntrySortDirection { Ascending, Descending }

public enum VaultViewMode { Details, Tiles }

public sealed class BreadcrumbItem
{
    public string Name { get; init; } = "";
    public string FolderPath { get; init; } = "/";
}

/// <summary>One file moving between this PC and the vault, with its own cancel.</summary>
public sealed partial class ActiveTransferItem(string fileName, long size, string direction) : ObservableObject
{
    public string FileName { get; } = fileName;
    public long BytesTotal { get; } = size;
    /// <summary>"Upload" or "Download".</summary>
    public string Direction { get; } = direction;
    public CancellationTokenSource ItemCts { get; } = new();

    [ObservableProperty][NotifyPropertyChangedFor(nameof(Percent))] private long _bytesTransferred;
    [ObservableProperty] private string _statusText = "Waiting…";

    public double Percent => BytesTotal > 0 ? Math.Min(100, BytesTransferred * 100.0 / BytesTotal) : 0;

    public void AddProgressDelta(long delta)
    {
        BytesTransferred += delta;
        StatusText = $"{Percent:F0}%";
    }
}
