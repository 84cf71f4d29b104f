/*
 * Drives a WPF vault browser page. It lists one vault folder, or the Starred or Recent views, from
 * VaultService, then filters and sorts the result into Entries. It also runs uploads, downloads,
 * deletes, renames, copy/cut/paste and sharing against the vault. Every navigation ends in
 * NavigateToFolderInternalAsync or a quick-access method, and both call Refresh; Refresh reloads
 * _rawFolderItems and ApplyFilterAndSort rebuilds what is shown. Per-file transfers go through
 * ExecuteTransferItemAsync, which adds a live row, limits parallelism with a semaphore and
 * combines progress; folder downloads and paste use the shared _cts and one status line instead.
 * Vault lock and unlock events clear or reload the view and schedule at most one integrity check
 * per unlocked session.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using EvlaVio.Core.Licensing;
using EvlaVio.Core.Models;
using EvlaVio.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

namespace EvlaVio.UI.ViewModels;

public sealed partial class VaultBrowserViewModel : BaseViewModel
{
    /// <summary>
    /// Single source for listings, transfers and vault events; the constructor subscribes to its
    /// unlock, lock, progress and status events.
    /// </summary>
    private readonly VaultService _vault;
    /// <summary>
    /// Built over the same vault and handed to the share and import dialogs, so bundles are made
    /// from and imported into this vault.
    /// </summary>
    private readonly SecureExportService _export;

    /// <summary>
    /// Changing the selection re-evaluates Copy and Cut, because CanCopyOrCut reads SelectedEntry.
    /// </summary>
    [ObservableProperty][NotifyCanExecuteChangedFor(nameof(CopyEntryCommand))][NotifyCanExecuteChangedFor(nameof(CutEntryCommand))]
    private VaultEntry? _selectedEntry;

    /// <summary>Multi-select batch from ListView (for push-download; single-item paths use SelectedEntry).</summary>
    public List<VaultEntry> SelectedEntries { get; } = new();
    /// <summary>
    /// "/" is the vault root. This also holds the pseudo paths "Starred" and "Recent" while a
    /// quick-access view is shown, which is why paths not starting with "/" are treated as
    /// non-folder views.
    /// </summary>
    [ObservableProperty] private string _currentFolderPath = "/";

    /// <summary>
    /// The visible, filtered and sorted list, rebuilt in full by ApplyFilterAndSort.
    /// ResolveTargetName and BuildVaultPathForEntry also search it, so they see only what the
    /// current filter leaves in.
    /// </summary>
    public ObservableCollection<VaultEntry> Entries { get; } = new();
    /// <summary>
    /// Rebuilt on every folder navigation; quick-access views fill it by hand with two fixed items.
    /// </summary>
    public ObservableCollection<BreadcrumbItem> Breadcrumbs { get; } = new();

    /// <summary>
    /// Real-time list of in-flight file transfers (one row per file). Drives the live progress UI and
    /// the per-item cancel buttons. Items are added at upload/download start and removed on completion,
    /// failure, or cancellation.
    /// </summary>
    public ObservableCollection<ActiveTransferItem> ActiveTransfers { get; } = new();

    /// <summary>
    /// Limits how many file transfers run concurrently.
    /// </summary>
    private readonly SemaphoreSlim _transferConcurrency = new(4, 4);

    /// <summary>Convenience flag: true when at least one transfer is in flight.</summary>
    [ObservableProperty] private bool _isTransferring;
    /// <summary>
    /// A 0–100 value written from three places: the combined per-row progress, the folder-download
    /// timer and the vault's TransferProgressChanged event.
    /// </summary>
    [ObservableProperty] private double _transferPercent;
    [ObservableProperty] private string _transferStatus = "";
    /// <summary>
    /// Byte summary such as "Active: 2 • 40.0 MB / 200.0 MB", or the folder-download status line.
    /// </summary>
    [ObservableProperty] private string _transferSummary = "";
    [ObservableProperty] private string _searchQuery = "";
    /// <summary>
    /// Mirrors _vault.IsConnected; it is only updated in Refresh and reset in ClearView.
    /// </summary>
    [ObservableProperty] private bool _isConnected;
    /// <summary>
    /// Gates Copy, Cut and Paste. It is set from the vault in Refresh and reset by ClearView, not
    /// bound to the vault directly.
    /// </summary>
    [ObservableProperty][NotifyCanExecuteChangedFor(nameof(CopyEntryCommand))][NotifyCanExecuteChangedFor(nameof(CutEntryCommand))][NotifyCanExecuteChangedFor(nameof(PasteClipboardCommand))]
    private bool _isUnlocked;
    /// <summary>
    /// Replaced with the first connection's display name on unlock when one is set.
    /// </summary>
    [ObservableProperty] private string _vaultName = "My Vault";
    /// <summary>
    /// Shared banner text, used both for integrity results and for bulk-download failures from
    /// SurfaceBulkResult.
    /// </summary>
    [ObservableProperty] private string _integrityWarning = "";
    [ObservableProperty] private bool _hasIntegrityWarning;
    /// <summary>
    /// True only while RunIntegrityCheckAsync is running.
    /// </summary>
    [ObservableProperty] private bool _isIntegrityChecking;
    /// <summary>
    /// Chooses which vault listing Refresh uses; None means a normal folder listing.
    /// </summary>
    [ObservableProperty] private QuickAccessMode _currentQuickAccess;
    /// <summary>
    /// History of folder paths; GoBack and GoForward move the current path between the two stacks.
    /// </summary>
    private readonly Stack<string> _backStack = new();
    private readonly Stack<string> _forwardStack = new();

    /// <summary>
    /// Kept in step with the stack counts, and notifies the command so the Back button enables or
    /// disables.
    /// </summary>
    [ObservableProperty][NotifyCanExecuteChangedFor(nameof(GoBackCommand))]
    private bool _canGoBack;

    [ObservableProperty][NotifyCanExecuteChangedFor(nameof(GoForwardCommand))]
    private bool _canGoForward;

    // ── Clipboard ─────────────────────────────────────────────────────────────
    public bool HasClipboard => ClipEntry is not null;

    /// <summary>
    /// Holds a reference to the entry, not its bytes; PasteClipboardAsync downloads the entry again
    /// at paste time.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasClipboard))]
    [NotifyCanExecuteChangedFor(nameof(PasteClipboardCommand))]
    private VaultEntry? _clipEntry;

    /// <summary>
    /// True after Cut, so the paste deletes the source once the new copy is uploaded.
    /// </summary>
    [ObservableProperty] private bool _clipIsCut;

    // ── Sorting & View Mode ───────────────────────────────────────────────────
    [ObservableProperty] private EntrySortField _sortField;
    /// <summary>
    /// Changing this also rebuilds the list through OnSortDirectionChanged.
    /// </summary>
    [ObservableProperty] private EntrySortDirection _sortDirection;
    /// <summary>
    /// When true, directories are listed before files, each group sorted on its own.
    /// </summary>
    [ObservableProperty] private bool _foldersFirst = true;
    /// <summary>
    /// Only stored for the view; it has no effect on ordering.
    /// </summary>
    [ObservableProperty] private VaultViewMode _viewMode;

    /// <summary>
    /// Unfiltered listing from the last Refresh. Search and sort changes re-filter this list
    /// without querying the vault again.
    /// </summary>
    private List<VaultEntry> _rawFolderItems = [];
    /// <summary>
    /// Shared by folder downloads and paste. Each of them cancels and replaces it at start, so
    /// starting one cancels any folder download or paste still running.
    /// </summary>
    private CancellationTokenSource _cts = new();
    /// <summary>
    /// Set once the post-unlock check has been scheduled, and reset on lock so the next unlock
    /// checks again.
    /// </summary>
    private bool _integrityCheckDoneThisSession;

    // ── Integrity warning detail (populated after check) ─────────────────────
    private List<string> _integrityMissingFiles = [];
    /// <summary>
    /// Filled by RunIntegrityCheckAsync; emptied by DismissIntegrityWarning and by the details
    /// dialog callback.
    /// </summary>
    private List<string> _integrityUnknownFiles = [];
    /// <summary>
    /// Filled by SurfaceBulkResult when a folder download has failures; emptied by
    /// DismissIntegrityWarning.
    /// </summary>
    private List<(string FileName, string Error)> _transferFailures = [];

    // ── License banner (top of vault page) ───────────────────────────────────
    [ObservableProperty] private bool   _licenseBannerVisible;
    [ObservableProperty] private string _licenseBannerMessage = "";
    [ObservableProperty] private bool   _licenseBannerIsError;
    /// <summary>
    /// Optional; when null, RefreshLicenseBanner always hides the banner.
    /// </summary>
    private readonly LicenseService? _licenseService;

    /// <summary>
    /// Host of the first configured connection, or "" when there is none.
    /// </summary>
    [ObservableProperty] private string _nasHost = "";

    /// <summary>
    /// Optional <paramref name="licenseService"/> enables the non-blocking license banner that
    /// surfaces at the top of the vault view (expiring soon / grace / expired / invalid).
    /// When null the banner stays hidden.
    /// </summary>
    public VaultBrowserViewModel(VaultService vault, LicenseService? licenseService = null)
    {
        // Stores the dependencies before the event handlers below are subscribed, because those
        // handlers use them.
        _vault          = vault;
        // The export service gets the same vault instance used for browsing.
        _export         = new SecureExportService(vault);
        // Null is allowed here; RefreshLicenseBanner checks for it.
        _licenseService = licenseService;

        // An async lambda event handler: the listing, connection info and banner refresh at once,
        // and the integrity check is scheduled after a delay.
        _vault.VaultUnlocked += async (_, _) =>
        {
            // Refresh sets IsUnlocked and IsConnected from the vault, so the commands gated on
            // them come on here.
            Refresh();
            // Reads the first connection, so the host and vault name shown match the vault just
            // unlocked.
            RefreshConnectionInfo();
            // Unlock is the second point, after the constructor, where license status is re-read.
            RefreshLicenseBanner();
            if (!_integrityCheckDoneThisSession)
            {
                // The flag is set before the delay, so a second unlock during the 3-second wait
                // does not schedule a second check.
                _integrityCheckDoneThisSession = true;
                // Wait 3s to let the connection and UI stabilise before checking NAS presence
                await Task.Delay(3000);
                // The vault may have been locked during the delay; then the check is skipped.
                if (!_vault.IsUnlocked) return;
                // Runs on the thread pool and is not awaited; RunIntegrityCheckAsync catches its
                // own exceptions, so nothing escapes this task.
                _ = Task.Run(async () => await RunIntegrityCheckAsync());
            }
        };

        // Locking empties the list and integrity state and re-arms the one-per-session check.
        _vault.VaultLocked += (_, _) =>
        {
            // ClearView also sets IsUnlocked to false, which disables Copy, Cut and Paste.
            ClearView();
            // Cleared so the check runs again on the next unlock.
            _integrityCheckDoneThisSession = false;
        };
        // Single-file progress from the vault goes straight into TransferPercent and
        // TransferStatus.
        _vault.TransferProgressChanged += OnTransferProgress;
        // Vault status messages are shown as they arrive, with no filtering.
        _vault.StatusChanged += (_, msg) => StatusMessage = msg;

        // Initial banner state (license may already be activated by app startup).
        RefreshLicenseBanner();
    }

    /// <summary>
    /// Re-evaluates the current license status and shows/hides the top banner accordingly.
    /// Called from the constructor and on VaultUnlocked.
    /// </summary>
    public void RefreshLicenseBanner()
    {
        // Without a license service there is nothing to evaluate, so the banner is hidden.
        if (_licenseService is null) { LicenseBannerVisible = false; return; }

        // Status picks the message; info is read only for the days-left count.
        var status = _licenseService.CurrentStatus;
        var info   = _licenseService.CurrentInfo;
        switch (status)
        {
            case LicenseStatus.NotActivated:
                LicenseBannerMessage = "VaultNX is not licensed. Open Settings → License to activate.";
                LicenseBannerIsError = true;
                LicenseBannerVisible = true;
                break;
            case LicenseStatus.ExpiringSoon:
                // Falls back to 0 when no info is present. The plural is chosen from the count: 1
                // gives "1 day", 3 gives "3 days".
                int days = info?.DaysUntilExpiry ?? 0;
                LicenseBannerMessage = $"Your license expires in {days} day{(days == 1 ? "" : "s")}. " +
                                       "Renew soon to avoid interruption.";
                LicenseBannerIsError = false;
                LicenseBannerVisible = true;
                break;
            case LicenseStatus.Grace:
                LicenseBannerMessage = "Your license has expired and is in the grace period. Renew now.";
                LicenseBannerIsError = false;
                LicenseBannerVisible = true;
                break;
            case LicenseStatus.Expired:
                LicenseBannerMessage = "License expired — vault access is restricted. " +
                                       "Renew at license.vendor.example";
                LicenseBannerIsError = true;
                LicenseBannerVisible = true;
                break;
            case LicenseStatus.Invalid:
                LicenseBannerMessage = "License is invalid. Please re-activate in Settings → License.";
                LicenseBannerIsError = true;
                LicenseBannerVisible = true;
                break;
            // Any status not listed above, including a valid license, hides the banner.
            default:
                LicenseBannerVisible = false;
                break;
        }
    }

    private void RefreshConnectionInfo()
    {
        // Only the first configured connection is used. A null or empty list gives a null conn, so
        // the host becomes "" and the name "My Vault".
        var conn = _vault.Settings.Connections?.Count > 0 ? _vault.Settings.Connections[0] : null;
        NasHost   = conn?.Host ?? "";
        // An empty or missing display name falls back to "My Vault".
        VaultName = !string.IsNullOrEmpty(conn?.DisplayName) ? conn.DisplayName : "My Vault";
    }

    /// <summary>
    /// Asks the vault to compare its index with the NAS and turns the report into the banner. Any
    /// exception is swallowed, so a failed check leaves the earlier banner state as it was.
    /// </summary>
    private async Task RunIntegrityCheckAsync()
    {
        IsIntegrityChecking = true;
        try
        {
            // The integrity check itself is done inside VaultService.VerifyDataIntegrityAsync.
            var report = await _vault.VerifyDataIntegrityAsync();
            // A clean report clears the banner text and flag and returns early.
            if (report.IsClean)
            {
                IntegrityWarning    = "";
                HasIntegrityWarning = false;
                return;
            }

            // Kept so ShowIntegrityDetails can hand the missing entries to the details dialog.
            _integrityMissingFiles = report.MissingOnNas;
            _integrityUnknownFiles = report.UnknownOnNas;

            // Example: 2 unknown and 1 missing give "2 unrecognized file(s) found on NAS (not part
            // of this vault) · 1 file(s) in the index are missing from NAS".
            var parts = new List<string>();
            if (report.UnknownOnNas.Count > 0)
                parts.Add($"{report.UnknownOnNas.Count} unrecognized file(s) found on NAS (not part of this vault)");
            if (report.MissingOnNas.Count > 0)
                parts.Add($"{report.MissingOnNas.Count} file(s) in the index are missing from NAS");

            // Parts are joined in order, with the unknown-file part first.
            IntegrityWarning    = string.Join(" · ", parts);
            HasIntegrityWarning = true;
        }
        catch
        {
            // Integrity check failure must not disrupt the user — silently ignore
        }
        finally
        {
            // Runs on success, early return and exception alike, so the busy indicator always
            // ends.
            IsIntegrityChecking = false;
        }
    }

    [RelayCommand]
    private void DismissIntegrityWarning()
    {
        // Also drops the bulk-transfer failures, since the same banner reports them.
        IntegrityWarning       = "";
        HasIntegrityWarning    = false;
        _integrityMissingFiles = [];
        _integrityUnknownFiles = [];
        _transferFailures      = [];
    }

    /// <summary>
    /// Returns the owner window only if it is fully initialised and visible.
    /// Passing a non-showing window (e.g. VaultPage during early navigation) causes
    /// WPF to throw "Cannot set visibility after window has been closed."
    /// </summary>
    private static Window? GetSafeOwnerWindow()
    {
        // Application.Current may be null, for example outside a running WPF application, and then
        // no owner is used.
        var w = Application.Current?.MainWindow;
        // Both flags must hold. Otherwise null is returned and dialogs open without an owner.
        return (w is { IsLoaded: true, IsVisible: true }) ? w : null;
    }

    /// <summary>
    /// Opens the details dialog for the missing files. The dialog calls back when every missing
    /// entry is gone, and the callback clears the warning and reloads the listing.
    /// </summary>
    [RelayCommand]
    private void ShowIntegrityDetails()
    {
        // The Owner is picked via GetSafeOwnerWindow so the dialog is never parented to a half-built window.
        var dlg = new Views.IntegrityDetailsDialog(_integrityMissingFiles, _vault, () =>
        {
            // All missing entries have been removed — clear the warning and refresh the view
            IntegrityWarning       = "";
            HasIntegrityWarning    = false;
            _integrityMissingFiles = [];
            _integrityUnknownFiles = [];
            Refresh();
        });
        // Owner is set only when a usable window exists; the dialog still opens without one.
        var owner = GetSafeOwnerWindow();
        if (owner is not null) dlg.Owner = owner;
        dlg.ShowDialog();
    }

    /// <summary>
    /// The current path goes on the forward stack and the previous path is popped. recordHistory is
    /// false so this navigation does not push onto the back stack or clear the forward stack again.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanGoBack))]
    public Task GoBackAsync()
    {
        if (_backStack.Count == 0) return Task.CompletedTask;
        _forwardStack.Push(CurrentFolderPath);
        var prev = _backStack.Pop();
        // Back stays enabled only while older entries remain.
        CanGoBack = _backStack.Count > 0;
        CanGoForward = true;
        return NavigateToFolderInternalAsync(prev, recordHistory: false);
    }

    [RelayCommand(CanExecute = nameof(CanGoForward))]
    public Task GoForwardAsync()
    {
        // Mirror of GoBackAsync: the current path goes to the back stack and the next path is
        // taken from the forward stack.
        if (_forwardStack.Count == 0) return Task.CompletedTask;
        _backStack.Push(CurrentFolderPath);
        var next = _forwardStack.Pop();
        CanGoBack = true;
        // Forward stays enabled only while more forward entries remain.
        CanGoForward = _forwardStack.Count > 0;
        return NavigateToFolderInternalAsync(next, recordHistory: false);
    }

    /// <summary>
    /// Switches to the Starred view. It skips NavigateToFolderInternalAsync, so the back and
    /// forward stacks are left unchanged.
    /// </summary>
    [RelayCommand]
    public void NavigateToStarred()
    {
        CurrentQuickAccess = QuickAccessMode.Starred;
        // A pseudo path without a leading "/"; a later folder navigation recognises it and resets
        // the quick-access mode.
        CurrentFolderPath = "Starred";
        Breadcrumbs.Clear();
        // "Quick Access" points at the root, so clicking it leaves the quick-access view.
        Breadcrumbs.Add(new BreadcrumbItem { Name = "Quick Access", FolderPath = "/" });
        Breadcrumbs.Add(new BreadcrumbItem { Name = "Starred", FolderPath = "Starred" });
        Refresh();
    }

    [RelayCommand]
    public void NavigateToRecent()
    {
        // Same pattern as Starred; Refresh lists the 50 most recent entries.
        CurrentQuickAccess = QuickAccessMode.Recent;
        CurrentFolderPath = "Recent";
        Breadcrumbs.Clear();
        Breadcrumbs.Add(new BreadcrumbItem { Name = "Quick Access", FolderPath = "/" });
        Breadcrumbs.Add(new BreadcrumbItem { Name = "Recent", FolderPath = "Recent" });
        Refresh();
    }

    /// <summary>
    /// Resets the mode first. NavigateToFolderInternalAsync would also reset it, because "/" starts
    /// with a slash.
    /// </summary>
    [RelayCommand]
    public Task NavigateToRootVaultAsync()
    {
        CurrentQuickAccess = QuickAccessMode.None;
        return NavigateToFolderAsync("/");
    }

    [RelayCommand]
    public async Task ToggleStarAsync(VaultEntry? entry)
    {
        // The explicit argument, for example from a row button, wins over the current selection.
        var target = entry ?? SelectedEntry;
        // "." and ".." are navigation pseudo entries and cannot be starred.
        if (target == null || target.Id == "." || target.Id == "..") return;
        
        try
        {
            // The vault returns the new starred state. Refresh then reloads the list, so in the
            // Starred view an unstarred item drops out.
            bool isStarred = await _vault.ToggleStarAsync(target.Id);
            target.IsStarred = isStarred;
            Refresh();
        }
        catch (Exception ex)
        {
            // Vault exceptions go through ErrorTranslator before they are shown.
            SetError(ErrorTranslator.Translate(ex));
        }
    }

    [RelayCommand]
    public Task NavigateUpAsync()
    {
        // Nothing to do at the root.
        if (CurrentFolderPath == "/") return Task.CompletedTask;
        // Example: "/a/b/c" splits into [a, b, c], giving "/a/b". "/a" gives one part and so "/".
        // The pseudo path "Starred" also gives one part and returns to the root.
        var parts = CurrentFolderPath.Trim('/').Split('/');
        var parent = parts.Length <= 1 ? "/" : "/" + string.Join("/", parts[..^1]);
        return NavigateToFolderAsync(parent);
    }

    [RelayCommand]
    public Task NavigateRootAsync() => NavigateToFolderAsync("/");

    [RelayCommand]
    public Task NavigateToFolderAsync(string? path)
        => NavigateToFolderInternalAsync(path, recordHistory: true);

    /// <summary>
    /// Every folder navigation ends here. A null path means the root, and history is pushed only
    /// when recordHistory is set and the target differs from the current path.
    /// </summary>
    private Task NavigateToFolderInternalAsync(string? path, bool recordHistory)
    {
        var target = path ?? "/";
        // Re-navigating to the current folder does not add a history entry, but the listing is
        // still refreshed.
        if (target != CurrentFolderPath && recordHistory)
        {
            _backStack.Push(CurrentFolderPath);
            // A fresh navigation drops any forward history.
            _forwardStack.Clear();
            CanGoBack = _backStack.Count > 0;
            CanGoForward = false;
        }
        
        // The pseudo paths "Starred" and "Recent" keep their mode; real folder paths switch the
        // view back to a folder listing.
        if (target.StartsWith("/", StringComparison.Ordinal))
            CurrentQuickAccess = QuickAccessMode.None;

        CurrentFolderPath = target;
        // Breadcrumbs are built from the new path before Refresh loads its entries.
        BuildBreadcrumbs();
        Refresh();
        // The work is synchronous; a completed task is returned so it fits the async command
        // shape.
        return Task.CompletedTask;
    }

    [RelayCommand]
    public Task OpenEntryAsync(VaultEntry? entry)
    {
        // Null arguments and the "." entry do nothing.
        if (entry is null) return Task.CompletedTask;
        if (entry.Id == ".") return Task.CompletedTask;
        // ".." moves to the parent the same way NavigateUpAsync does.
        if (entry.Id == "..")
        {
            if (CurrentFolderPath == "/") return Task.CompletedTask;
            var parts  = CurrentFolderPath.Trim('/').Split('/');
            var parent = parts.Length == 1 ? "/" : "/" + string.Join("/", parts[..^1]);
            return NavigateToFolderAsync(parent);
        }
        // Only directories open; activating a file here does nothing.
        if (entry.IsDirectory)
            return NavigateToFolderAsync(BuildPath(entry));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Example: "/a/b" gives Vault Root → "/", a → "/a", b → "/a/b". At the root only Vault Root is
    /// shown.
    /// </summary>
    private void BuildBreadcrumbs()
    {
        Breadcrumbs.Clear();
        Breadcrumbs.Add(new BreadcrumbItem { Name = "Vault Root", FolderPath = "/" });
        if (CurrentFolderPath == "/") return;

        var parts = CurrentFolderPath.Trim('/').Split('/');
        var accum = "";
        foreach (var p in parts)
        {
            // Each crumb's path is the running prefix, so clicking it navigates straight to that
            // level.
            accum += "/" + p;
            Breadcrumbs.Add(new BreadcrumbItem { Name = p, FolderPath = accum });
        }
    }

    /// <summary>
    /// Example: at "/" with folder "docs" this gives "/docs"; at "/docs" with folder "x" it gives
    /// "/docs/x".
    /// </summary>
    private string BuildPath(VaultEntry folder)
        => CurrentFolderPath == "/" ? "/" + folder.Name : CurrentFolderPath + "/" + folder.Name;

    [RelayCommand]
    public void Refresh()
    {
        // When locked, the view is cleared instead of querying the vault.
        if (!_vault.IsUnlocked) { ClearView(); return; }

        try
        {
            IsBusy = true;
            // Starred and Recent lists are not tied to a folder. Recent is capped at 50, and the
            // root folder is passed to ListFolder as null.
            _rawFolderItems = CurrentQuickAccess switch
            {
                QuickAccessMode.Starred => _vault.ListStarred().ToList(),
                QuickAccessMode.Recent => _vault.ListRecent(50).ToList(),
                _ => _vault.ListFolder(CurrentFolderPath == "/" ? null : CurrentFolderPath).ToList()
            };
            // The new raw list is then filtered and sorted into Entries.
            ApplyFilterAndSort();
            IsConnected = _vault.IsConnected;
            // This is where IsUnlocked turns true after an unlock, enabling the clipboard
            // commands.
            IsUnlocked = _vault.IsUnlocked;
            // A successful refresh clears any earlier error message.
            ClearError();
        }
        catch (Exception ex)
        {
            // Any listing failure shows as an error; Entries keeps whatever it held before.
            SetError(ErrorTranslator.Translate(ex));
        }
        finally { IsBusy = false; }
    }

    // ── Real-time multi-file transfer execution ───────────────────────────────
    /// <summary>
    /// Wraps a single file transfer with a live <see cref="ActiveTransferItem"/> entry on the UI thread,
    /// so the user sees per-file progress and can cancel just that file. Handles concurrency limiting,
    /// cancellation, and the status/percent feedback shared with the legacy single-file path.
    /// </summary>
    private async Task ExecuteTransferItemAsync(string fileName, long fileSize, string direction, Func<IProgress<long>, CancellationToken, Task> transferWork)
    {
        // Each row owns its own cancellation source (ItemCts), which is what makes per-file cancel
        // possible.
        var item = new ActiveTransferItem(fileName, fileSize, direction);

        // The row is added on the UI thread because ActiveTransfers is bound to the view and
        // callers may be on other threads.
        Application.Current.Dispatcher.Invoke(() =>
        {
            ActiveTransfers.Add(item);
            IsTransferring = true;
            UpdateOverallTransferStatus();
        });

        // The work reports deltas, meaning bytes since the last report, and the row adds them up;
        // the combined status is recomputed on every report.
        var progress = new Progress<long>(delta =>
        {
            item.AddProgressDelta(delta);
            UpdateOverallTransferStatus();
        });

        try
        {
            // Waits for one of the 4 slots using the row's token, so cancelling a row that is
            // still queued ends the wait with OperationCanceledException. A fifth concurrent
            // transfer waits here.
            await _transferConcurrency.WaitAsync(item.ItemCts.Token);
            try
            {
                // The work gets both the row's progress reporter and the row's token.
                await transferWork(progress, item.ItemCts.Token);
            }
            finally
            {
                // Released only after a successful wait, because it sits inside the inner try that
                // follows WaitAsync.
                _transferConcurrency.Release();
            }
        }
        catch (OperationCanceledException)
        {
            // The status is set, but the row is removed in the finally block just after.
            item.StatusText = "Cancelled";
        }
        catch (Exception ex)
        {
            item.StatusText = "Failed";
            // The failure goes to the shared error message; the last failure reported is the one
            // shown.
            SetError(ErrorTranslator.Translate(ex));
        }
        finally
        {
            // The row is always removed. When the last row goes, every aggregate transfer display
            // is reset; otherwise the totals are recomputed without it.
            Application.Current.Dispatcher.Invoke(() =>
            {
                ActiveTransfers.Remove(item);
                if (ActiveTransfers.Count == 0)
                {
                    IsTransferring = false;
                    TransferPercent = 0;
                    TransferStatus = "";
                    TransferSummary = "";
                }
                else
                {
                    UpdateOverallTransferStatus();
                }
            });
        }
    }

    /// <summary>
    /// Combines all live rows. Example: two rows at 30 of 100 MB and 10 of 100 MB give 20%,
    /// "Transferring 2 files in parallel..." and "Active: 2 • 40.0 MB / 200.0 MB".
    /// </summary>
    private void UpdateOverallTransferStatus()
    {
        // Locks on the collection object; CancelTransfer takes the same lock while it takes its
        // snapshot.
        lock (ActiveTransfers)
        {
            int count = ActiveTransfers.Count;
            if (count == 0) return;

            long totalTransferred = ActiveTransfers.Sum(i => i.BytesTransferred);
            long totalSize = ActiveTransfers.Sum(i => i.BytesTotal);

            if (count == 1)
            {
                var item = ActiveTransfers[0];
                // Direction is "Upload" or "Download" here, so this reads "Uploading: name" or
                // "Downloading: name".
                TransferStatus = $"{item.Direction}ing: {item.FileName}";
            }
            else
            {
                TransferStatus = $"Transferring {count} files in parallel...";
            }

            // A total of 0, as for folder rows registered with size 0, gives 0% instead of
            // dividing by zero.
            TransferPercent = totalSize > 0 ? (totalTransferred * 100.0) / totalSize : 0;
            TransferSummary = $"Active: {count} • {FormatBytes(totalTransferred)} / {FormatBytes(totalSize)}";
        }
    }

    /// <summary>
    /// Uses 1024-based steps. Example: 1536 gives "1.5 KB" and 3221225472 gives "3.00 GB"; GB uses
    /// two decimals, the others one.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1048576) return $"{bytes / 1024.0:F1} KB";
        if (bytes < 1073741824) return $"{bytes / 1048576.0:F1} MB";
        return $"{bytes / 1073741824.0:F2} GB";
    }

    /// <summary>Cancels just this one file's transfer; other parallel transfers keep running.</summary>
    [RelayCommand]
    private void CancelIndividualTransfer(ActiveTransferItem? item)
    {
        // A null argument does nothing.
        if (item == null) return;
        // Exceptions from Cancel are ignored so one row cannot stop the command.
        try { item.ItemCts.Cancel(); } catch { }
    }

    /// <summary>Cancels every in-flight transfer (the global cancel button).</summary>
    [RelayCommand]
    private void CancelTransfer()
    {
        // Cancels every row, then the shared source.
        lock (ActiveTransfers)
        {
            // Cancels a snapshot of the rows instead of enumerating the live collection that rows
            // leave as they finish.
            foreach (var item in ActiveTransfers.ToList())
                try { item.ItemCts.Cancel(); } catch { }
        }
        // A folder download or a paste runs on the shared source, not on a row of its own.
        try { _cts.Cancel(); } catch { }
    }

    // ── Upload ────────────────────────────────────────────────────────────────
    [RelayCommand]
    private async Task UploadFilesAsync()
    {
        // Several files can be picked; a cancelled dialog uploads nothing.
        var dlg = new OpenFileDialog { Multiselect = true, Title = "Select files to upload" };
        if (dlg.ShowDialog() != true) return;

        // Files go to the folder open when the command ran.
        await RunBulkUploadAsync(dlg.FileNames, CurrentFolderPath);
    }

    [RelayCommand]
    private async Task UploadFolderAsync()
    {
        // OpenFolderDialog (WPF built-in) — gives us the chosen path directly.
        var dlg = new OpenFolderDialog
        {
            Title         = "Select a folder to upload",
            Multiselect   = false,
        };
        // A cancelled dialog does nothing.
        if (dlg.ShowDialog() != true) return;

        var folderPath = dlg.FolderName;
        // An empty result or a folder that no longer exists stops here.
        if (string.IsNullOrEmpty(folderPath) || !System.IO.Directory.Exists(folderPath)) return;
        // TrimEnd keeps a trailing separator from making GetFileName return an empty name.
        var folderName = System.IO.Path.GetFileName(folderPath.TrimEnd(System.IO.Path.DirectorySeparatorChar));

        // Captured so navigating away during the upload does not change the destination.
        var curFolder = CurrentFolderPath;
        // The row is registered with size 0. Bytes are reported into a local BulkTransferProgress,
        // and the row's own reporter is not passed to the upload.
        await ExecuteTransferItemAsync(folderName, 0, "Upload", async (prog, ct) =>
        {
            var progress = new BulkTransferProgress();
            await Task.Run(async () =>
            {
                await _vault.UploadFolderAsync(folderPath, curFolder, progress, ct);
            }, ct);
            // Refresh runs inside the work, so it is skipped when the upload throws.
            Refresh();
        });
    }

    [RelayCommand]
    private async Task DownloadSelectedAsync()
    {
        // Does nothing while locked.
        if (!IsUnlocked) return;

        // More than one selected item means a batch. Otherwise SelectedEntry is used, or the first
        // selected entry as a fallback.
        var multi = SelectedEntries.Count > 1;
        var entry = multi ? null : (SelectedEntry ?? SelectedEntries.FirstOrDefault());
        if (entry == null && !multi) return;

        // A single directory goes to the folder download and a single file to the save dialog.
        if (!multi && entry!.IsDirectory) { await DownloadFolderAsync(entry); return; }
        if (!multi && entry!.IsFile) { await DownloadSingleFileAsync(entry); return; }

        // Batch download — all files in one destination folder (use ListView multi-select for batches)
        var files = SelectedEntries.Where(e => e.IsFile).ToList();
        // Directories in a multi-selection are left out of a batch download; a selection with no
        // files does nothing.
        if (files.Count == 0) return;

        // One destination folder is picked for the whole batch.
        var destDir = PickOutputFolder($"Download {files.Count} file(s) to…");
        if (destDir == null) return;

        // Each file becomes its own parallel transfer row.
        await RunBulkDownloadAsync(files.Select(e => e.Id), destDir);
    }

    private async Task DownloadSingleFileAsync(VaultEntry entry)
    {
        // The save dialog is pre-filled with the entry's name.
        var dlg = new SaveFileDialog { FileName = entry.Name };
        if (dlg.ShowDialog() != true) return;

        // Copied to locals before the background work starts.
        var entryId   = entry.Id;
        var savePath  = dlg.FileName;
        // The row uses entry.Size, so percentages are relative to the indexed size.
        await ExecuteTransferItemAsync(entry.Name, entry.Size, "Download", async (prog, ct) =>
        {
            await Task.Run(async () =>
            {
                await _vault.DownloadFileAsync(entryId, savePath, ct, prog);
            }, ct);
        });
    }

    // ── Push folder download ───────────────────────────────────────────────────
    private async Task DownloadFolderAsync(VaultEntry folderEntry)
    {
        // The user picks a parent folder, and the vault folder is recreated under it by name.
        var destParent = PickOutputFolder($"Download \"{folderEntry.Name}\" to…");
        if (destParent == null) return;

        var localDest = Path.Combine(destParent, folderEntry.Name);

        // Cancels and replaces the shared source, which also cancels any folder download or paste
        // already running.
        _cts.Cancel(); _cts.Dispose(); _cts = new CancellationTokenSource();
        var progress   = new BulkTransferProgress();
        IsTransferring = true;

        // Progress is polled every 200 ms on the UI thread from the BulkTransferProgress object.
        var timer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(200)
        };
        timer.Tick += (_, _) =>
        {
            TransferPercent = progress.PercentBytes;
            if (!string.IsNullOrEmpty(progress.CurrentFileName))
                TransferStatus = progress.CurrentFileName;
            TransferSummary = progress.StatusLine;
        };
        timer.Start();

        try
        {
            // The vault path is rebuilt from the entry's ParentId chain instead of
            // CurrentFolderPath.
            var vaultPath = BuildVaultPathForEntry(folderEntry);
            // No token is given to Task.Run; cancellation reaches the download through _cts.Token.
            await Task.Run(async () =>
            {
                await _vault.DownloadFolderAsync(vaultPath, localDest, progress, _cts.Token);
            });
            // The summary dialog appears only when the download returns without an exception.
            SurfaceBulkResult(progress, "download");
        }
        catch (OperationCanceledException) { TransferStatus = "Download cancelled."; }
        catch (Exception ex) { SetError(ErrorTranslator.Translate(ex)); }
        finally
        {
            // TransferStatus is not reset, so a "Download cancelled." message stays visible.
            timer.Stop();
            IsTransferring  = false;
            TransferPercent = 0;
            TransferSummary = "";
        }
    }

    // ── Drag-and-drop upload support ──────────────────────────────────────────
    public async Task DropUploadAsync(string[] droppedPaths)
    {
        // Does nothing while locked or when nothing was dropped.
        if (!IsUnlocked || droppedPaths.Length == 0) return;

        // Dropped paths that are neither an existing file nor an existing folder are ignored.
        var files   = droppedPaths.Where(File.Exists).ToArray();
        var folders = droppedPaths.Where(Directory.Exists).ToArray();

        var curFolder = CurrentFolderPath;
        // All loose files upload in parallel first; folders upload after, one at a time, because
        // each is awaited in the loop.
        if (files.Length > 0)
            await RunBulkUploadCoreAsync(files, curFolder);

        foreach (var folder in folders)
        {
            // Same name extraction and destination capture as UploadFolderAsync.
            var folderName = Path.GetFileName(folder.TrimEnd(Path.DirectorySeparatorChar));
            await ExecuteTransferItemAsync(folderName, 0, "Upload", async (prog, ct) =>
            {
                var progress = new BulkTransferProgress();
                await Task.Run(async () =>
                {
                    await _vault.UploadFolderAsync(folder, curFolder, progress, ct);
                }, ct);
                Refresh();
            });
        }
    }

    // ── Sharing ───────────────────────────────────────────────────────────────

    /// <summary>
    /// Opens the share dialog for the selected files (the multi-selection, or else the single selected file).
    /// </summary>
    [RelayCommand]
    private void ShareSelected()
    {
        // Only files can be shared. The multi-selection is used when it holds files, otherwise the
        // single selected file.
        var files = SelectedEntries.Where(e => e.IsFile).ToList();
        if (files.Count == 0 && SelectedEntry?.IsFile == true) files.Add(SelectedEntry);
        // With no file selected, an error message is shown instead of the dialog.
        if (files.Count == 0) { SetError("Select one or more files to share."); return; }
        // The dialog view model gets the export service and the chosen files.
        var dlg = new Views.ShareBundleDialog(new ShareBundleViewModel(_export, files))
        {
            Owner = GetSafeOwnerWindow(),
        };
        dlg.ShowDialog();
    }

    /// <summary>Opens the decrypt-and-import dialog so the user can unwrap an encrypted bundle.</summary>
    [RelayCommand]
    private void OpenBundle()
    {
        // Imports go through the same export service that sharing uses.
        var dlg = new Views.ImportBundleDialog(new ImportBundleViewModel(_export))
        {
            Owner = GetSafeOwnerWindow(),
        };
        dlg.ShowDialog();
    }

    [RelayCommand]
    private async Task DownloadFileAsync(VaultEntry? entry)
    {
        if (entry == null) return;
        // Directories go to the folder download, files to the single-file save dialog.
        if (entry.IsDirectory) { await DownloadFolderAsync(entry); return; }
        await DownloadSingleFileAsync(entry);
    }

    /// <summary>
    /// Context-menu "Download" (Ctrl+Click multi-select, or entry under cursor).
    /// </summary>
    [RelayCommand]
    private async Task DownloadFromContextAsync(VaultEntry? entry)
    {
        // Does nothing while locked.
        if (!IsUnlocked) return;

        // When the right-clicked entry is part of a multi-selection, or no entry is given, the
        // whole selection downloads; an entry outside the selection downloads alone.
        if (SelectedEntries.Count > 1 && (entry == null || SelectedEntries.Contains(entry)))
        {
            await DownloadSelectedAsync();
            return;
        }

        var target = entry ?? SelectedEntry;
        // "." and ".." are never downloaded.
        if (target == null || target.Id == "." || target.Id == "..") return;
        await DownloadFileAsync(target);
    }

    [RelayCommand]
    private async Task DeleteEntryAsync(VaultEntry? entry)
    {
        // Targets to delete: a Ctrl+Click multi-selection wins over a single `entry` param.
        // ".." and "." entries are never deletable.
        List<VaultEntry> targets = new();
        // Same rule as context download: a multi-selection wins when the clicked entry belongs to
        // it or no entry is given.
        if (SelectedEntries.Count > 1 && (entry == null || SelectedEntries.Contains(entry)))
        {
            targets = SelectedEntries
                .Where(e => e.Id != "." && e.Id != "..")
                .ToList();
        }

        // Also reached when the multi-selection held only "." or ".." entries.
        if (targets.Count == 0)
        {
            var single = entry ?? SelectedEntry;
            if (single == null || single.Id == "." || single.Id == "..") return;
            targets.Add(single);
        }

        // A single folder gets a stronger prompt, because its contents are deleted too.
        var prompt = targets.Count > 1
            ? $"Permanently delete {targets.Count} selected items?"
            : targets[0].IsDirectory
                ? $"Delete folder '{targets[0].Name}' and ALL its contents?"
                : $"Permanently delete '{targets[0].Name}'?";

        // Any answer other than Yes aborts the delete.
        if (MessageBox.Show(prompt, "Confirm Delete",
            MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        IsBusy = true;
        try
        {
            // Deletes run in sequence. The first exception ends the loop: items already deleted
            // stay deleted, and the error is shown without a refresh.
            await Task.Run(async () =>
            {
                foreach (var t in targets)
                {
                    if (t.IsDirectory)
                        await _vault.DeleteFolderAsync(t.Id);
                    else
                        await _vault.DeleteFileAsync(t.Id);
                }
            });
            Refresh();
        }
        catch (Exception ex) { SetError(ErrorTranslator.Translate(ex)); }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task RenameEntryAsync(VaultEntry? entry)
    {
        var target = entry ?? SelectedEntry;
        if (target == null || target.Id == "." || target.Id == "..") return;
        // A blank result or an unchanged name does nothing.
        var newName = InputDialog.Show("Rename", "Enter new name:", target.Name);
        if (string.IsNullOrWhiteSpace(newName) || newName == target.Name) return;

        IsBusy = true;
        // The list is refreshed only after the rename succeeds.
        try { await _vault.RenameEntryAsync(target.Id, newName); Refresh(); }
        catch (Exception ex) { SetError(ErrorTranslator.Translate(ex)); }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task NewFolderAsync()
    {
        // Blank input cancels; the folder is created inside the current folder path.
        var name = InputDialog.Show("New Folder", "Folder name:", "New Folder");
        if (string.IsNullOrWhiteSpace(name)) return;

        IsBusy = true;
        try
        {
            await _vault.CreateFolderAsync(name, CurrentFolderPath);
            Refresh();
        }
        catch (Exception ex) { SetError(ErrorTranslator.Translate(ex)); }
        finally { IsBusy = false; }
    }

    // ── Clipboard commands ────────────────────────────────────────────────────

    private bool CanCopyOrCut()       => IsUnlocked && SelectedEntry?.IsFile == true;
    /// <summary>
    /// Paste needs an unlocked vault and a clipboard entry.
    /// </summary>
    private bool CanPasteClipboard()  => IsUnlocked && ClipEntry is not null;

    [RelayCommand(CanExecute = nameof(CanCopyOrCut))]
    private void CopyEntry()
    {
        // Only the reference is kept; nothing is read until Paste.
        ClipEntry = SelectedEntry;
        ClipIsCut = false;
        StatusMessage = $"Copied: {ClipEntry?.Name} — navigate to destination and Paste";
    }

    [RelayCommand(CanExecute = nameof(CanCopyOrCut))]
    private void CutEntry()
    {
        // Cut does not remove anything yet; the source is deleted during Paste.
        ClipEntry = SelectedEntry;
        ClipIsCut = true;
        StatusMessage = $"Cut: {ClipEntry?.Name} — navigate to destination and Paste";
    }

    [RelayCommand(CanExecute = nameof(CanPasteClipboard))]
    private async Task PasteClipboardAsync()
    {
        // Runs only when something is in the clipboard.
        if (ClipEntry == null) return;
        var entry      = ClipEntry;
        var isCut      = ClipIsCut;
        // A copy gets a name that does not clash with the current listing; a cut keeps the
        // original name.
        var targetName = isCut ? entry.Name : ResolveTargetName(entry.Name);

        var tempDir   = Path.GetTempPath();
        // The download lands under a random name and is then moved to targetName in the temp
        // folder before the upload.
        var tempFile  = Path.Combine(tempDir, $"av_{Guid.NewGuid():N}");        // random — no original name
        var named     = Path.Combine(tempDir, targetName);

        IsTransferring = true;
        // Replaces the shared source, which cancels any folder download or earlier paste still
        // running.
        _cts.Cancel(); _cts.Dispose(); _cts = new CancellationTokenSource();

        try
        {
            TransferStatus = $"Reading: {entry.Name}";
            var entryId   = entry.Id;
            var curFolder = CurrentFolderPath;

            await Task.Run(async () =>
            {
                // Download to random temp path first, then rename to target name.
                await _vault.DownloadFileAsync(entryId, tempFile, _cts.Token);
                // A leftover temp file with the target name is replaced.
                if (File.Exists(named)) File.Delete(named);
                File.Move(tempFile, named);
            });

            TransferStatus = $"Writing: {targetName}";

            await Task.Run(async () =>
            {
                // For a cut, the source is deleted only after the upload has finished.
                await _vault.UploadFileAsync(named, curFolder, _cts.Token);
                if (isCut) await _vault.DeleteFileAsync(entryId);
            });

            // After a copy the clipboard is kept, so it can be pasted again; a cut clears it.
            if (isCut) ClipEntry = null;
            Refresh();
            StatusMessage = (isCut ? "Moved" : "Copied") + ": " + targetName;
        }
        catch (OperationCanceledException) { TransferStatus = "Paste cancelled."; }
        catch (Exception ex) { SetError(ErrorTranslator.Translate(ex)); }
        finally
        {
            // Runs after success, cancellation and failure alike.
            IsTransferring  = false;
            TransferPercent = 0;
            // Both temp paths are removed in every outcome; cleanup errors are ignored.
            try { if (File.Exists(tempFile)) File.Delete(tempFile); } catch { }
            try { if (File.Exists(named))    File.Delete(named);    } catch { }
        }
    }

    /// <summary>
    /// Checks names case-insensitively against the visible Entries. Example: with "a.txt" and "a -
    /// Copy.txt" present, the loop tries "a - Copy.txt" and then returns "a - Copy (2).txt".
    /// </summary>
    private string ResolveTargetName(string name)
    {
        var baseName  = Path.GetFileNameWithoutExtension(name);
        var ext       = Path.GetExtension(name);
        var candidate = name;
        int counter   = 1;
        while (Entries.Any(e => e.Name.Equals(candidate, StringComparison.OrdinalIgnoreCase)))
        {
            candidate = counter == 1
                ? $"{baseName} - Copy{ext}"
                : $"{baseName} - Copy ({counter}){ext}";
            counter++;
        }
        return candidate;
    }

    // ── Others ────────────────────────────────────────────────────────────────

    [RelayCommand]
    public void SetSortField(string fieldName)
    {
        // Names are parsed case-insensitively, and unknown names are ignored. Choosing the current
        // field flips the direction; choosing a new field starts descending for date and size and
        // ascending otherwise.
        if (Enum.TryParse<EntrySortField>(fieldName, true, out var field))
        {
            if (SortField == field)
            {
                SortDirection = SortDirection == EntrySortDirection.Ascending ? EntrySortDirection.Descending : EntrySortDirection.Ascending;
            }
            else
            {
                SortField = field;
                SortDirection = (field == EntrySortField.DateModified || field == EntrySortField.Size)
                    ? EntrySortDirection.Descending
                    : EntrySortDirection.Ascending;
            }
            ApplyFilterAndSort();
        }
    }

    [RelayCommand]
    public void SetSortDirection(string direction)
    {
        // Unparseable values are ignored.
        if (Enum.TryParse<EntrySortDirection>(direction, true, out var dir))
        {
            SortDirection = dir;
            ApplyFilterAndSort();
        }
    }

    [RelayCommand]
    public void ToggleFoldersFirst()
    {
        // Flips the folders-first grouping and rebuilds the list.
        FoldersFirst = !FoldersFirst;
        ApplyFilterAndSort();
    }

    [RelayCommand]
    public void SetViewMode(string modeName)
    {
        // Only the stored mode changes; the list is not rebuilt.
        if (Enum.TryParse<VaultViewMode>(modeName, true, out var mode))
            ViewMode = mode;
    }

    /// <summary>
    /// Skipped while locked. Filters by a case-insensitive substring of the name, drops "." and
    /// "..", then sorts either inside the folder and file groups or across all entries.
    /// </summary>
    private void ApplyFilterAndSort()
    {
        if (!_vault.IsUnlocked) return;
        // Surrounding spaces in the search box are ignored.
        var query = SearchQuery.Trim();

        var filtered = _rawFolderItems.Where(e =>
            string.IsNullOrEmpty(query) || e.Name.Contains(query, System.StringComparison.OrdinalIgnoreCase));

        // "." and ".." entries are left out
        var children = filtered.Where(e => e.Name != "." && e.Name != "..").ToList();

        IEnumerable<VaultEntry> ordered;
        if (FoldersFirst)
        {
            var folders = SortEntries(children.Where(e => e.IsDirectory));
            var files   = SortEntries(children.Where(e => e.IsFile));
            ordered = folders.Concat(files);
        }
        else
        {
            ordered = SortEntries(children);
        }

        // Entries is cleared and refilled, not merged.
        Entries.Clear();
        foreach (var e in ordered)
            Entries.Add(e);
    }

    /// <summary>
    /// Ties are always broken by name ascending, even when the main key is descending. Example: two
    /// size-10 files "b" and "A" list as A, then b.
    /// </summary>
    private IEnumerable<VaultEntry> SortEntries(IEnumerable<VaultEntry> source)
    {
        return (SortField, SortDirection) switch
        {
            (EntrySortField.Name,         EntrySortDirection.Ascending)  => source.OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase),
            (EntrySortField.Name,         EntrySortDirection.Descending) => source.OrderByDescending(e => e.Name, StringComparer.OrdinalIgnoreCase),
            
            (EntrySortField.DateModified, EntrySortDirection.Ascending)  => source.OrderBy(e => e.ModifiedAt).ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase),
            (EntrySortField.DateModified, EntrySortDirection.Descending) => source.OrderByDescending(e => e.ModifiedAt).ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase),

            (EntrySortField.Size,         EntrySortDirection.Ascending)  => source.OrderBy(e => e.Size).ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase),
            (EntrySortField.Size,         EntrySortDirection.Descending) => source.OrderByDescending(e => e.Size).ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase),

            (EntrySortField.Type,         EntrySortDirection.Ascending)  => source.OrderBy(e => e.Extension).ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase),
            (EntrySortField.Type,         EntrySortDirection.Descending) => source.OrderByDescending(e => e.Extension).ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase),

            _ => source.OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase),
        };
    }

    /// <summary>
    /// Each filter or sort property change rebuilds the visible list from the raw list.
    /// </summary>
    partial void OnSearchQueryChanged(string value) => ApplyFilterAndSort();
    partial void OnSortFieldChanged(EntrySortField value) => ApplyFilterAndSort();
    partial void OnSortDirectionChanged(EntrySortDirection value) => ApplyFilterAndSort();
    partial void OnFoldersFirstChanged(bool value) => ApplyFilterAndSort();

    /// <summary>
    /// Clears the visible list, the flags and the integrity banner. The raw list and breadcrumbs
    /// are left as they are.
    /// </summary>
    private void ClearView()
    {
        Entries.Clear();
        IsUnlocked         = false;
        IsConnected        = false;
        // Integrity warnings are vault-scoped; a locked vault must not keep the previous status.
        IntegrityWarning   = "";
        HasIntegrityWarning = false;
        IsIntegrityChecking = false;
    }

    /// <summary>
    /// Example: a Percentage of 42.6 shows as "file.bin: 43%".
    /// </summary>
    private void OnTransferProgress(object? s, TransferProgress p)
    {
        TransferPercent = p.Percentage;
        TransferStatus  = $"{p.FileName}: {p.Percentage:F0}%";
    }

    // ── Bulk transfer helpers ─────────────────────────────────────────────────

    /// <summary>Uploads a set of individual files to the given vault folder path.</summary>
    private async Task RunBulkUploadAsync(IEnumerable<string> filePaths, string vaultDest)
    {
        // Materialises the paths once so they can be indexed and counted.
        await RunBulkUploadCoreAsync(filePaths.ToArray(), vaultDest);
    }

    private async Task RunBulkUploadCoreAsync(string[] files, string vaultDest)
    {
        // A row is started for every file at once; the semaphore lets 4 run together and the rest
        // wait.
        await Task.WhenAll(files.Select(filePath =>
        {
            var fileName = Path.GetFileName(filePath);
            // Sizes are read from disk before each row is created, and a failing read throws out
            // of this method.
            var fileSize = new FileInfo(filePath).Length;
            return ExecuteTransferItemAsync(fileName, fileSize, "Upload", async (prog, ct) =>
            {
                // Do each file individually using single command
                await Task.Run(async () =>
                {
                    await _vault.UploadFileAsync(filePath, vaultDest, ct, prog);
                }, ct);
            });
        }));

        // Runs after every row has ended; failed rows do not prevent it, because
        // ExecuteTransferItemAsync catches their exceptions.
        Refresh();
    }

    /// <summary>Downloads a set of entries by ID to the given local folder.</summary>
    private async Task RunBulkDownloadAsync(IEnumerable<string> entryIds, string destDir)
    {
        // IDs the vault no longer resolves are dropped without notice.
        var entries = entryIds
            .Select(id => _vault.GetEntry(id))
            .Where(e => e != null)
            .Cast<VaultEntry>()
            .ToList();

        await Task.WhenAll(entries.Select(entry =>
        {
            // Each file is saved under its entry name in the chosen folder.
            var savePath = Path.Combine(destDir, entry.Name);
            return ExecuteTransferItemAsync(entry.Name, entry.Size, "Download", async (prog, ct) =>
            {
                await Task.Run(async () =>
                {
                    await _vault.DownloadFileAsync(entry.Id, savePath, ct, prog);
                }, ct);
            });
        }));
    }

    /// <summary>
    /// Example: "download" becomes "Download complete." The audit log gets the summary on one line,
    /// with " | " in place of line breaks.
    /// </summary>
    private void SurfaceBulkResult(BulkTransferProgress progress, string operation)
    {
        var summary = $"{operation[..1].ToUpper()}{operation[1..]} complete.\n" +
                      $"Success: {progress.FilesCompleted} files\n" +
                      $"Failed: {progress.Failures.Count} files";
        _vault.AuditLog(AuditEvent.TransferCompleted, summary.Replace("\n", " | "));
        
        // Record deep detailed failures in the diagnostic logger
        if (progress.Failures.Count > 0)
        {
            foreach (var failure in progress.Failures)
            {
                // Each failure is logged; the logging task is not awaited.
                _ = App.Logger.LogErrorAsync(
                    $"Bulk {operation} failed for file '{failure.FileName}': {failure.Error}");
            }
        }

        MessageBox.Show(summary, "Transfer Complete",
            MessageBoxButton.OK,
            progress.Failures.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);

        // A full success only updates the status line.
        if (progress.Failures.Count == 0)
        {
            TransferStatus = $"{operation[..1].ToUpper()}{operation[1..]} complete — {progress.FilesCompleted} file(s)";
        }
        else
        {
            // Failures reuse the integrity banner, and DismissIntegrityWarning clears them with
            // it.
            _transferFailures   = progress.Failures.ToList();
            IntegrityWarning    = $"{progress.Failures.Count} file(s) failed to {operation} — check audit log";
            HasIntegrityWarning = true;
        }
    }

    private static string? PickOutputFolder(string title)
    {
        var dlg = new OpenFolderDialog
        {
            Title       = title,
            Multiselect = false,
        };
        // Returns null when the dialog is cancelled.
        return dlg.ShowDialog() == true ? dlg.FolderName : null;
    }

    /// <summary>
    /// Walks up ParentId, looking in Entries first and then the vault. Example: c → b → a with a
    /// null parent gives "/a/b/c". A missing or failing lookup stops the walk and returns the path
    /// gathered so far.
    /// </summary>
    private string BuildVaultPathForEntry(VaultEntry target)
    {
        var segments = new List<string> { target.Name };
        var cursor = target.ParentId;
        while (cursor != null)
        {
            var parent = Entries.FirstOrDefault(e => e.Id == cursor);
            if (parent == null)
            {
                try { parent = _vault.GetEntry(cursor); }
                catch { break; }
            }
            if (parent == null) break;
            segments.Add(parent.Name);
            cursor = parent.ParentId;
        }
        segments.Reverse();
        return "/" + string.Join("/", segments);
    }
}
