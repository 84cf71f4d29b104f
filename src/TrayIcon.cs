/*
 * Shows a system tray icon whose picture, tooltip and menu name follow the vault's lock state and
 * the disguise profile chosen in settings, and mirrors the same icon and name onto the main
 * window's title bar. The constructor picks the icon resources and display name from the profile,
 * loads them once, builds the context menu, and subscribes to the vault's lock and unlock events.
 * Those handlers swap between the two preloaded bitmaps on the UI thread. Menu actions open the
 * main window, login or settings dialogs, lock the vault, or shut the application down. Dispose
 * removes the event handlers and releases the tray icon.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Hardcodet.Wpf.TaskbarNotification;
using EvlaVio.Core.Models;
using EvlaVio.Core.Services;
using EvlaVio.UI.ViewModels;
using EvlaVio.UI.Views;

namespace EvlaVio.UI
{
    /// <summary>
    /// Manages the system tray icon and its context menu.
    /// </summary>
    public sealed class TrayIcon : IDisposable
    {
        /// <summary>
        /// Created once in the constructor and never replaced; every later icon and tooltip change
        /// goes to this instance.
        /// </summary>
        private readonly TaskbarIcon _icon;
        private readonly VaultService _vault;
        private readonly MainWindow _mainWindow;
        private bool _disposed;
        /// <summary>
        /// Null when the resource fails to load; ApplyIcon then leaves the current icon in place
        /// and changes only the text.
        /// </summary>
        private readonly BitmapImage? _iconLocked;
        private readonly BitmapImage? _iconUnlocked;
        /// <summary>
        /// Kept as fields so Dispose can remove the exact delegate instances that AttachEvents
        /// subscribed; an inline lambda could not be unsubscribed.
        /// </summary>
        private EventHandler? _onVaultLocked, _onVaultUnlocked;

        private readonly string _appName;
        /// <summary>
        /// Read once at construction, so a later settings change does not show or hide an existing
        /// icon.
        /// </summary>
        private readonly bool _showTrayIcon;

        public TrayIcon(VaultService vault, MainWindow mainWindow)
        {
            _vault = vault;
            _mainWindow = mainWindow;

            var disguise = _vault.Settings.DisguiseProfile;
            _showTrayIcon = _vault.Settings.ShowTrayIcon;

            string lockedUri = "pack://application:,,,/Resources/locked.ico";
            string unlockedUri = "pack://application:,,,/Resources/unlocked.ico";
            _appName = "QuaroLia";

            // Any profile without a case here, including the default, keeps the base icons and
            // name set just above.
            switch (disguise)
            {
                case DisguiseProfile.SyncManager:
                    lockedUri = "pack://application:,,,/Resources/Profiles/sync_locked.ico";
                    unlockedUri = "pack://application:,,,/Resources/Profiles/sync_unlocked.ico";
                    _appName = "Sync Manager";
                    break;
                case DisguiseProfile.SystemMonitor:
                    lockedUri = "pack://application:,,,/Resources/Profiles/monitor_locked.ico";
                    unlockedUri = "pack://application:,,,/Resources/Profiles/monitor_unlocked.ico";
                    _appName = "System Monitor";
                    break;
                case DisguiseProfile.BackupAgent:
                    lockedUri = "pack://application:,,,/Resources/Profiles/backup_locked.ico";
                    unlockedUri = "pack://application:,,,/Resources/Profiles/backup_unlocked.ico";
                    _appName = "Backup Agent";
                    break;
                case DisguiseProfile.MediaLibrary:
                    lockedUri = "pack://application:,,,/Resources/Profiles/media_locked.ico";
                    unlockedUri = "pack://application:,,,/Resources/Profiles/media_unlocked.ico";
                    _appName = "Media Library";
                    break;
            }

            _iconLocked = TryLoadBitmap(lockedUri);
            _iconUnlocked = TryLoadBitmap(unlockedUri);

            // When the tray icon is disabled it is still created, only collapsed, so the
            // lock-state handlers and window title updates keep running.
            _icon = new TaskbarIcon
            {
                ToolTipText = _appName + " — Locked",
                IconSource = _iconLocked,
                Visibility = _showTrayIcon ? Visibility.Visible : Visibility.Collapsed
            };

            // Also sets the main window's icon and title, which the initializer above does not, so
            // the window matches the tray from the start in the locked state.
            ApplyIcon(_iconLocked, $"{_appName} — Locked");
            BuildContextMenu();
            AttachEvents();
        }

        public string AppName => _appName;

        /// <summary>Show a balloon notification in the tray.</summary>
        public void ShowBalloon(string title, string message, BalloonIcon icon = BalloonIcon.Info)
        {
            // A blank title or the literal "VaultNX" that the callers pass is replaced by AppName, so
            // balloons follow the active disguise.
            string displayTitle = string.IsNullOrWhiteSpace(title) || title == "VaultNX"
                ? AppName
                : title;

            // Invoke runs the call on the UI thread and waits for it, so callers on any thread can
            // raise a balloon.
            Application.Current.Dispatcher.Invoke(() =>
                _icon.ShowBalloonTip(displayTitle, message, icon));
        }

        // ─── Icon helpers ─────────────────────────────────────────────────────────

        /// <summary>Loads a pack:// URI as a frozen BitmapImage. Returns null on failure.</summary>
        private static BitmapImage? TryLoadBitmap(string packUri)
        {
            try
            {
                var image = new BitmapImage();
                // Properties are set between BeginInit and EndInit; OnLoad reads the whole image
                // at EndInit, and Freeze then makes it read-only so it can be shared across
                // threads.
                image.BeginInit();
                image.UriSource = new Uri(packUri);
                image.CacheOption = BitmapCacheOption.OnLoad;
                // Decodes at 256 pixels wide, with height scaled to keep the aspect ratio.
                image.DecodePixelWidth = 256;
                image.EndInit();
                image.Freeze();
                return image;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Applies a BitmapImage (if loaded) and the tooltip to the tray and window.</summary>
        private void ApplyIcon(BitmapImage? bitmap, string tooltip)
        {
            if (bitmap is not null)
            {
                _icon.IconSource = bitmap;
            }
            _icon.ToolTipText = tooltip;

            // Also update the title-bar icon for the main window
            if (bitmap is not null)
                _mainWindow.Icon = bitmap;

            // The title is rewritten on every state change, so the main window always shows the
            // display name without a lock-state suffix.
            _mainWindow.Title = AppName;
        }

        // ─── Menu construction ────────────────────────────────────────────────────

        private void BuildContextMenu()
        {
            var menu = new ContextMenu
            {
                Background = (Brush)Application.Current.FindResource("SurfaceBrush"),
                Foreground = (Brush)Application.Current.FindResource("TextPrimaryBrush"),
                BorderBrush = (Brush)Application.Current.FindResource("SubtleBorderBrush"),
                BorderThickness = new Thickness(1)
            };

            var dividerBrush = (Brush)Application.Current.FindResource("SubtleBorderBrush");

            // The first entry is a disabled, bold caption showing the display name; it has no
            // action.
            AddMenuItem(menu, AppName, null, isHeader: true);
            menu.Items.Add(new Separator() { Background = dividerBrush, Margin = new Thickness(0, 2, 0, 2) });

            AddMenuItem(menu, "Open Vault Browser", ShowMainWindow);
            AddMenuItem(menu, "🔓  Unlock Vault", ShowLoginDialog);
            // Only calls the vault; the icon change comes through the VaultLocked handler, not
            // from here.
            AddMenuItem(menu, "🔒  Lock Vault", () => _vault.LockVault());
            menu.Items.Add(new Separator() { Background = dividerBrush, Margin = new Thickness(0, 2, 0, 2) });

            AddMenuItem(menu, "⚙  Settings", OpenSettings);
            menu.Items.Add(new Separator() { Background = dividerBrush, Margin = new Thickness(0, 2, 0, 2) });
            AddMenuItem(menu, "Exit", ExitApplication);

            _icon.ContextMenu = menu;
            // A left click on the tray icon opens the main window directly, without the menu.
            _icon.TrayLeftMouseDown += (_, _) => ShowMainWindow();
        }

        private static void AddMenuItem(ContextMenu menu, string header, Action? action, bool isHeader = false)
        {
            var item = new MenuItem
            {
                Header = header,
                Foreground = (Brush)Application.Current.FindResource(isHeader ? "AccentBlueBrush" : "TextPrimaryBrush")
            };
            // Disabling makes the caption unclickable; with no action, no Click handler is
            // attached at all.
            if (isHeader) { item.IsEnabled = false; item.FontWeight = FontWeights.Bold; }
            if (action is not null) item.Click += (_, _) => action();
            menu.Items.Add(item);
        }

        // ─── Vault event handling ─────────────────────────────────────────────────

        private void AttachEvents()
        {
            // Each handler marshals to the UI thread because ApplyIcon touches the tray icon and
            // the main window.
            _vault.VaultLocked += _onVaultLocked = (_, _) =>
                Application.Current.Dispatcher.Invoke(() =>
                    ApplyIcon(_iconLocked, $"{AppName} — Locked"));

            _vault.VaultUnlocked += _onVaultUnlocked = (_, _) =>
                Application.Current.Dispatcher.Invoke(() =>
                    ApplyIcon(_iconUnlocked, $"{AppName} — Unlocked"));
        }

        // ─── Actions ──────────────────────────────────────────────────────────────

        private void ShowMainWindow() =>
            Application.Current.Dispatcher.Invoke(() =>
            {
                _mainWindow.Show();
                // Show alone does not undo a minimize, so the state is reset to Normal before
                // Activate brings the window forward.
                _mainWindow.WindowState = WindowState.Normal;
                _mainWindow.Activate();
            });

        private void ShowLoginDialog() =>
            Application.Current.Dispatcher.Invoke(() =>
            {
                // A view model is resolved from App.GetService on each open, and ShowDialog blocks
                // until the dialog ends, with the main window as owner.
                var vm = App.GetService<LoginViewModel>();
                var dlg = new LoginWindow(vm) { Owner = _mainWindow };
                dlg.ShowDialog();
            });

        private void OpenSettings() =>
            Application.Current.Dispatcher.Invoke(() =>
            {
                var vm = App.GetService<SettingsViewModel>();
                var dlg = new SettingsWindow(vm) { Owner = _mainWindow };
                dlg.ShowDialog();
            });

        private static void ExitApplication() =>
            Application.Current.Dispatcher.Invoke(() => Application.Current.Shutdown());

        // ─── Dispose ──────────────────────────────────────────────────────────────

        public void Dispose()
        {
            // The flag makes repeated Dispose calls no-ops.
            if (_disposed) return;
            _disposed = true;
            // Detached so a disposed instance no longer updates its icon or the main window.
            _vault.VaultLocked -= _onVaultLocked;
            _vault.VaultUnlocked -= _onVaultUnlocked;
            _icon.Dispose();
        }
    }
}
