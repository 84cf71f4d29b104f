/*
 * Starts the WPF app as a single instance, logs unhandled exceptions, builds the
 * dependency-injection container, and runs startup behind a splash window: integrity check,
 * settings, licence, then the main window. After that it shows a setup wizard, a licence prompt, a
 * tray balloon, or a connect-and-login flow. A later launch finds the named mutex, signals a named
 * event so the first instance brings its window forward, and exits. Power and session events lock
 * the vault or start a background reconnect with growing delays. GlobalHotkeyService turns a
 * binding string into Win32 modifier and key codes, registers it on the main window handle and
 * raises HotkeyPressed from a message hook.
 */
using System.Security.Principal;
using System.Windows.Interop;
using Hardcodet.Wpf.TaskbarNotification;
using EvlaVio.Core.Crypto;
using EvlaVio.Core.Licensing;
using EvlaVio.Core.Services;
using EvlaVio.UI.Views;
using EvlaVio.UI.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;

using System;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace EvlaVio.UI
{
    public partial class App : Application
    {
        /// <summary>
        /// The first instance holds this mutex for its whole lifetime, and a later launch detects
        /// it by name. OnExit releases and disposes it. A second instance disposes it and clears it
        /// at once.
        /// </summary>
        private static Mutex? _instanceMutex;
        private const string MutexName = "VaultNX_SingleInstance_E7F9A2B1";
        /// <summary>
        /// Auto-reset event, so each Set wakes the registered wait exactly once. A second launch
        /// sets it to ask this instance to show its window.
        /// </summary>
        private static EventWaitHandle? _showWindowEventHandle;
        private const string EventName = "VaultNX_ShowWindow_Event_E7F9A2B1";
        /// <summary>
        /// Created before OnStartup runs, so the exception handlers can log even before the
        /// container exists. BuildServices registers this same instance.
        /// </summary>
        private static readonly DiagnosticLogger _diagnosticLogger = new(null);
        
        /// <summary>
        /// Used by BuildServices only when the VAULTNX_LICENSE_SERVER environment variable is not
        /// set.
        /// </summary>
        private const string LicenseServerUrl = "https://licensing.example";

        private TrayIcon?      _trayIcon;
        private VaultService?  _vault;
        private LicenseService? _license;
        /// <summary>
        /// Stays null until the workspace step of OnStartup. The show-window and incomplete-upload
        /// callbacks check it because they can fire earlier.
        /// </summary>
        private MainWindow? _mainWin;
        private SplashWindow? _splash;
        /// <summary>
        /// Static so GetService works from any class. It stays null until BuildServices runs in
        /// OnStartup.
        /// </summary>
        private static IServiceProvider? _services;

        /// <summary>
        /// Walks the exception and then each InnerException, writing type name, message and stack
        /// trace for every level. A separator goes between levels. For example, an exception
        /// wrapping one inner exception gives two blocks and one separator. A null argument returns
        /// an empty string.
        /// </summary>
        internal static string DescribeException(Exception? e)
        {
            var sb = new System.Text.StringBuilder();
            while (e != null)
            {
                sb.AppendLine($"[{e.GetType().Name}] {e.Message}");
                if (e.StackTrace is not null) sb.AppendLine(e.StackTrace);
                e = e.InnerException;
                if (e != null) sb.AppendLine("--- Inner Exception ---");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Must only be called after OnStartup has built the container. Before that, _services is
        /// null and the call throws.
        /// </summary>
        public static T GetService<T>() where T : notnull => _services!.GetRequiredService<T>();
        public static DiagnosticLogger Logger => _diagnosticLogger;

        /// <summary>
        /// Copies a secret (a bundle key, a recovery code); with ClipboardClear on, the clipboard is
        /// cleared after ClipboardClearSec seconds.
        /// </summary>
        internal static void CopySecretToClipboard(string secret)
        {
            // The settings are read on every call, so a change to ClipboardClear applies from the
            // next copy. The clear is only scheduled after the text is on the clipboard.
            Clipboard.SetText(secret);
            var settings = GetService<VaultService>().Settings;
            if (settings.ClipboardClear) SecureMemory.ScheduleClipboardClear(settings.ClipboardClearSec);
        }

        /// <summary>
        /// This is async void, so an exception escaping after an await goes to the dispatcher and
        /// reaches the DispatcherUnhandledException handler below. The splash percentages follow
        /// the order of the initialisation steps.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Registered before anything else so that failures later in startup are logged and
            // shown. Setting Handled keeps the app running after the message box closes.
            DispatcherUnhandledException += (_, ex) =>
            {
                _diagnosticLogger?.WriteEmergencySync("DISPATCHER", ex.Exception);

                MessageBox.Show(
                    "Unexpected error:\n\n" + DescribeException(ex.Exception),
                    "VaultNX", MessageBoxButton.OK, MessageBoxImage.Error);
                ex.Handled = true;
            };

            // Catches exceptions on threads other than the UI thread. This handler only logs.
            // ExceptionObject need not be an Exception, so the else branch logs its string form.
            AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            {
                if (args.ExceptionObject is Exception ex)
                {
                    _diagnosticLogger?.WriteEmergencySync("FATAL", ex);
                }
                else
                {
                    _diagnosticLogger?.WriteEmergencySync("FATAL: " + args.ExceptionObject?.ToString());
                }
            };

            TaskScheduler.UnobservedTaskException += (_, args) =>
                _diagnosticLogger?.WriteEmergencySync("UNOBSERVED TASK", args.Exception);

            // With initiallyOwned true, only the process that creates the mutex owns it and gets
            // createdNew true. This runs on the UI thread before the first await.
            _instanceMutex = new Mutex(true, MutexName, out var createdNew);

            if (!createdNew)
            {
                // OpenExisting fails if the first instance has not yet created its event, and the
                // error is ignored. In that case this launch just exits without bringing anything
                // forward.
                try
                {
                    using var handle = EventWaitHandle.OpenExisting(EventName);
                    handle.Set();
                }
                catch { }

                // This process never owned the mutex, so it disposes without releasing. Clearing
                // the field stops OnExit, which Shutdown triggers, from calling ReleaseMutex on
                // it.
                _instanceMutex.Dispose();
                _instanceMutex = null;
                Shutdown(); 
                return;
            }

            try
            {
                _showWindowEventHandle = new EventWaitHandle(false, EventResetMode.AutoReset, EventName);
                // A timeout of -1 waits forever, and executeOnlyOnce false re-arms the wait after
                // every signal. The callback runs on a thread-pool thread, so it marshals to the
                // UI thread. A signal during the splash does nothing because _mainWin is still
                // null.
                ThreadPool.RegisterWaitForSingleObject(_showWindowEventHandle, (state, timedOut) =>
                {
                    Dispatcher.Invoke(() =>
                    {
                        if (_mainWin != null)
                        {
                            _mainWin.Show();
                            // The window is restored from minimised before Activate, because
                            // activating a minimised window leaves it minimised.
                            if (_mainWin.WindowState == WindowState.Minimized)
                                _mainWin.WindowState = WindowState.Normal;
                            _mainWin.Activate();
                        }
                    });
                }, null, -1, false);
            }
            catch { }

            _splash = new SplashWindow();
            _splash.Show();
            _splash.UpdateProgress(5, "Initialising…");

            // Register window-teardown callback so SecureMemory can wipe the WPF
            // clipboard without EvlaVio.Core.Crypto needing a WPF reference.
            EvlaVio.Core.Crypto.SecureMemory.RegisterClipboardClear(() =>
            {
                // Clipboard.Clear throws when another process holds the clipboard, and that error
                // is dropped. The callback is registered before any secret can be copied.
                try { System.Windows.Clipboard.Clear(); } catch { }
            });

            _splash.UpdateProgress(15, "Building services…");
            // Must come before every GetService call, including the two on the next lines.
            _services = BuildServices();

            _vault   = GetService<VaultService>();
            _license = GetService<LicenseService>();

            // If the event fires before the main window is loaded, the count is parked here and
            // shown at the end of OnStartup. Otherwise the warning shows at once. Only the latest
            // count is kept. Dispatcher.Invoke keeps every access to this local on the UI thread.
            int? pendingIncompleteCount = null;
            _vault.IncompleteSessionDetected += (_, count) =>
                Dispatcher.Invoke(() =>
                {
                    if (_mainWin == null || !_mainWin.IsLoaded)
                        pendingIncompleteCount = count;
                    else
                        ShowIncompleteUploadWarning(count);
                });

            _splash.UpdateProgress(25, "Verifying integrity…");
            // Integrity events go to the vault's audit log. A failed check only shows a warning
            // and startup continues.
            await new AppIntegrityChecker((ev, detail) => _vault.AuditLog(ev, detail)).VerifyAsync();
            if (AppIntegrityChecker.IsCorrupted)
            {
                MessageBox.Show(
                    "Application integrity compromised. Encryption and decryption are disabled.\n\nPlease check the logs and reinstall the software.",
                    "VaultNX — Critical Warning",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }

            _splash.UpdateProgress(30, "Loading settings…");
            // Later steps read _vault.Settings (connections, hotkey binding, start-minimised
            // flag), so this step must finish first.
            await _vault.InitializeAsync();

            _splash.UpdateProgress(55, "Checking licence…");
            await _license.LoadAsync();
            // The vault gets the licence service only after LoadAsync, so it never sees an
            // unloaded licence.
            _vault.LicenseService = _license;

            _splash.UpdateProgress(72, "Preparing workspace…");
            var browserVm = GetService<VaultBrowserViewModel>();
            _mainWin    = new MainWindow(browserVm, _vault);
            // Setting Application.MainWindow makes this window the app's main window. It is
            // created here but not shown yet.
            MainWindow  = _mainWin;

            _trayIcon = new TrayIcon(_vault, _mainWin);

            var hotkeySvc = GetService<GlobalHotkeyService>();
            // Does the same show, restore and activate as the second-instance signal handler.
            hotkeySvc.HotkeyPressed += () => Dispatcher.Invoke(() =>
            {
                _mainWin.Show();
                if (_mainWin.WindowState == WindowState.Minimized) _mainWin.WindowState = WindowState.Normal;
                _mainWin.Activate();
            });
            // EnsureHandle creates the Win32 handle without showing the window. RegisterHotKey
            // needs an HWND even when the app starts minimised and the window stays hidden.
            var hwnd = new System.Windows.Interop.WindowInteropHelper(_mainWin).EnsureHandle();
            hotkeySvc.Register(_vault.Settings.HotkeyBinding, hwnd);

            HookSystemEvents();

            _splash.UpdateProgress(88, "Almost ready…");
            // A null list and an empty list both count as having no connection.
            bool hasConnections = _vault.Settings.Connections != null && _vault.Settings.Connections.Count > 0;
            // Matches --minimized case-insensitively in any argument position. Either this switch
            // or the StartMinimized setting is enough to start minimised.
            bool minimizedOnStartup = e.Args.Any(a => a.Equals("--minimized", StringComparison.OrdinalIgnoreCase));
            bool startMinimized = _vault.Settings.StartMinimized || minimizedOnStartup;

            // Close splash before any dialog appears
            await (_splash?.CompleteAndCloseAsync() ?? System.Threading.Tasks.Task.CompletedTask);
            _splash = null;

            // First-run experience: show setup wizard if no connection configured
            if (!hasConnections)
            {
                // ShowDialog blocks until the wizard closes. The licence check in the else branch
                // is not made on this first-run path.
                var wizard = new VaultSetupWizard(GetService<VaultSetupViewModel>());
                wizard.ShowDialog();
                // Re-read after wizard so NAS credentials are available for auto-connect
                hasConnections = _vault.Settings.Connections != null && _vault.Settings.Connections.Count > 0;
            }
            else
            {
                // Force settings open when the licence is expired or invalid.
                var status = _license.CurrentStatus;
                // Only Missing and Expired force the settings window; every other status skips it.
                if (status is LicenseStatus.Missing or LicenseStatus.Expired)
                {
                    // The main window is shown first so it can own the modal settings window.
                    _mainWin.Show();
                    var licWin = new SettingsWindow(GetService<SettingsViewModel>())
                    {
                        Owner = _mainWin
                    };
                    MessageBox.Show(
                        status == LicenseStatus.Expired
                            ? "Your VaultNX license has expired.\n\nPlease renew or re-activate your license to continue using the vault."
                            : "Your VaultNX license is invalid or has been tampered with.\n\nPlease re-activate your license to continue.",
                        "VaultNX — License Required",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    licWin.ShowDialog();
                    // Runs after the dialog closes, so the banner reflects any re-activation made
                    // in settings.
                    browserVm.RefreshLicenseBanner();
                }
            }

            // Starting minimised only applies when a connection exists; otherwise the main window
            // is shown anyway. A minimised start does not auto-connect.
            if (startMinimized && hasConnections)
            {
                _trayIcon.ShowBalloon("VaultNX", "Running in background. Click the tray icon to open.", BalloonIcon.Info);
            }
            else
            {
                _mainWin.Show();
                if (hasConnections)
                {
                    try
                    {
                        // Only the first saved connection is tried.
                        await _vault.ConnectAsync(_vault.Settings.Connections[0]);

                        // If connecting leaves the vault locked, a login window opens without
                        // blocking. The main window owns it, and the VaultUnlocked handler hides
                        // it once the vault unlocks.
                        if (!_vault.IsUnlocked)
                        {
                            var loginVm = GetService<LoginViewModel>();
                            var login   = new LoginWindow(loginVm) { Owner = _mainWin };

                            _vault.VaultUnlocked += (_, _) => Dispatcher.Invoke(login.Hide);
                            login.Show();
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed connection only shows a warning, and the main window stays
                        // open.
                        MessageBox.Show("Could not connect to NAS:\n" + ex.Message, "Connection Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            }

            // Show incomplete-upload warning after all setup is done (must be last so it
            // cannot be overwritten by anything that runs afterwards).
            if (pendingIncompleteCount.HasValue && _mainWin != null)
            {
                var count = pendingIncompleteCount.Value;
                // BeginInvoke queues the warning behind the work already on the dispatcher,
                // including the rest of startup, instead of showing it inside OnStartup.
                Dispatcher.BeginInvoke(() => ShowIncompleteUploadWarning(count));
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Unhooked first so that no lock or reconnect starts while the vault is being
            // disposed.
            UnhookSystemEvents();

            // Waited for here: OnExit must not return before the cleanup below has run.
            if (_vault is not null)
                _vault.DisposeAsync().AsTask().GetAwaiter().GetResult();
            // A second instance exits before the container is built. This guard keeps GetService
            // from throwing on that path.
            if (_services is not null)
                GetService<GlobalHotkeyService>()?.Dispose();
            _trayIcon?.Dispose();
            // Mutex ownership belongs to a thread. The mutex was taken on the UI thread in
            // OnStartup, and OnExit runs there too. A second instance cleared the field, so it
            // skips this.
            _instanceMutex?.ReleaseMutex();
            _instanceMutex?.Dispose();
            base.OnExit(e);
        }

        // ── System event hooks ────────────────────────────────────────────────
        private void HookSystemEvents()
        {
            // SystemEvents is static and keeps these handlers, and through them this App,
            // referenced until UnhookSystemEvents runs.
            SystemEvents.PowerModeChanged += OnPowerModeChanged;
            SystemEvents.SessionSwitch    += OnSessionSwitch;
            SystemEvents.SessionEnding    += OnSessionEnding;
        }

        private void UnhookSystemEvents()
        {
            SystemEvents.PowerModeChanged -= OnPowerModeChanged;
            SystemEvents.SessionSwitch    -= OnSessionSwitch;
            SystemEvents.SessionEnding    -= OnSessionEnding;
        }

        /// <summary>
        /// Suspend locks and shows a balloon, Resume starts a reconnect without awaiting it, and
        /// all other modes are ignored.
        /// </summary>
        private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            if (_vault is null) return;
            switch (e.Mode)
            {
                case PowerModes.Suspend:
                    // Machine going to sleep — lock immediately
                    _vault.LockVault();
                    _trayIcon?.ShowBalloon(
                        "VaultNX",
                        "Vault locked -- machine going to sleep.",
                        BalloonIcon.Info);
                    break;

                case PowerModes.Resume:
                    // Machine woke up — re-establish NAS session in the background
                    _ = ReconnectAfterResumeAsync();
                    break;
            }
        }

        private void OnSessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            if (_vault is null) return;
            // Disconnect, logoff and lock reasons lock the vault, while connect and unlock reasons
            // start a reconnect. Each event starts its own retry loop, and other reasons are
            // ignored.
            switch (e.Reason)
            {
                case SessionSwitchReason.ConsoleDisconnect:
                case SessionSwitchReason.SessionLogoff:
                case SessionSwitchReason.RemoteDisconnect:
                case SessionSwitchReason.SessionLock:         // Win+L pressed by user
                    _vault.LockVault();
                    break;

                case SessionSwitchReason.ConsoleConnect:
                case SessionSwitchReason.RemoteConnect:
                case SessionSwitchReason.SessionUnlock:       // Unlocked — reconnect silently
                    _ = ReconnectAfterResumeAsync();
                    break;
            }
        }

        private void OnSessionEnding(object sender, SessionEndingEventArgs e)
        {
            // Lock as quickly as possible on shutdown/logoff
            _vault?.LockVault();
            // Leaving Cancel false lets the logoff or shutdown go ahead after the lock.
            e.Cancel = false;
        }

        /// <summary>
        /// Tries to reconnect to NAS after the machine resumes from sleep/unlock.
        /// Only attempts silent reconnect — does NOT prompt for credentials if the
        /// vault is locked (it will be locked; user needs to enter password to unlock).
        /// </summary>
        private async Task ReconnectAfterResumeAsync()
        {
            if (_vault is null) return;

            // Without a saved connection there is nothing to reconnect to, so no retry or balloon
            // happens.
            var connections = _vault.Settings.Connections;
            if (connections is null || connections.Count == 0)
                return;

            // Retries at 3s, 6s, 12s, 24s, 48s — gives the network time to come
            // back after the machine wakes up.
            int[] retryDelays = [3, 6, 12, 24, 48];
            // Each delay is waited before its attempt. The attempts therefore happen about 3, 9,
            // 21, 45 and 93 seconds after the event.
            foreach (var delaySeconds in retryDelays)
            {
                await Task.Delay(TimeSpan.FromSeconds(delaySeconds));

                try
                {
                    // This only reconnects and does not unlock. The balloon asks the user to
                    // unlock. Dispatcher.Invoke is used because this continuation may run off the
                    // UI thread.
                    await _vault.ConnectAsync(connections[0]);

                    Dispatcher.Invoke(() =>
                    {
                        _trayIcon?.ShowBalloon(
                            "VaultNX",
                            "NAS reconnected. Click the tray icon to unlock.",
                            BalloonIcon.Info);
                    });
                    return; // success — stop retrying
                }
                catch (Exception)
                {
                    // NAS not reachable yet — continue to next retry.
                }
            }

            // All retries exhausted — show a balloon so the user knows to connect manually
            Dispatcher.Invoke(() =>
            {
                // Reached only after all five attempts have thrown.
                _trayIcon?.ShowBalloon(
                    "VaultNX",
                    "Could not reconnect to NAS after several attempts. "
                        + "Open VaultNX and use Settings to reconnect manually.",
                    BalloonIcon.Warning);
            });
        }

        private static IServiceProvider BuildServices()
        {
            var services = new ServiceCollection();

            // Diagnostic logger — registered singly; all services share the same one.
            services.AddSingleton(_diagnosticLogger);

            // Core services
            services.AddSingleton<VaultService>();
            // The factory resolves VaultService from the same provider, so licence audit events go
            // to the same singleton vault the App uses. The licence file is settings.json under
            // the user's roaming AppData folder.
            services.AddSingleton<LicenseService>(sp =>
            {
                var settingsPath = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "VaultNX", "settings.json");
                var vault = sp.GetRequiredService<VaultService>();
                return new LicenseService(
                    settingsPath,
                    Environment.GetEnvironmentVariable("VAULTNX_LICENSE_SERVER") ?? LicenseServerUrl,
                    httpClient: null,
                    auditLog: (ev, detail) => vault.AuditLog(ev, detail));
            });

            // ViewModels
            services.AddSingleton<VaultBrowserViewModel>();
            // A singleton, so OnExit disposes the same instance that OnStartup registered the
            // hotkey on.
            services.AddSingleton<GlobalHotkeyService>();
            // The login, settings and setup view models are transient, so each window gets a fresh
            // instance.
            services.AddTransient<LoginViewModel>();
            services.AddTransient<SettingsViewModel>();
            services.AddTransient<VaultSetupViewModel>();

            return services.BuildServiceProvider();
        }

        private void ShowIncompleteUploadWarning(int count)
        {
            // Picks singular or plural wording: a count of 1 gives "1 file", and 3 gives "3
            // files".
            var noun = count == 1 ? "file" : "files";
            MessageBox.Show(
                _mainWin,
                $"VaultNX detected that {count} {noun} from your previous session " +
                $"did not upload completely (the app may have been closed mid-upload).\n\n" +
                $"These incomplete {noun} have been automatically removed from the vault storage. " +
                $"Please re-upload them to ensure they are saved correctly.",
                "Incomplete Upload Detected",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Holds at most one hotkey registration at a time. The registration is identified by HotkeyId
    /// on _hwnd.
    /// </summary>
    public class GlobalHotkeyService : IDisposable
    {
        public event Action? HotkeyPressed;
        public GlobalHotkeyService() { }
        public void RegisterHotkey(string binding) { }
        /// <summary>
        /// Registers a system-wide hotkey such as "Ctrl+Shift+V" on the window; registering again
        /// replaces the previous hotkey. An empty or unreadable binding only removes it.
        /// </summary>
        public void Register(string binding, IntPtr hwnd)
        {
            // Releasing first means a failed parse or a zero handle leaves no old hotkey behind.
            Release();
            if (hwnd == IntPtr.Zero || !TryParseBinding(binding, out var modifiers, out var virtualKey)) return;
            // The hook is attached even if RegisterHotKey then fails. In that case _hwnd stays
            // zero, and Release only removes the hook.
            _source = HwndSource.FromHwnd(hwnd);
            _source?.AddHook(WndProc);
            // ModNoRepeat stops the hotkey firing again while the keys are held down.
            if (RegisterHotKey(hwnd, HotkeyId, modifiers | ModNoRepeat, virtualKey)) _hwnd = hwnd;
        }
        public void Register(IntPtr window, IntPtr handle) { }
        public void UnregisterAll() { }
        public void LoadBindingFromSettings(string binding) { }
        /// <summary>
        /// Dispose does the same teardown as a re-registration.
        /// </summary>
        public void Dispose() => Release();

        /// <summary>
        /// WmHotkey is the message Windows posts when a registered hotkey is pressed. WndProc
        /// matches HotkeyId in wParam against it to recognise this registration.
        /// </summary>
        private const int HotkeyId = 0x564E, WmHotkey = 0x0312;
        /// <summary>
        /// These are the Win32 MOD_ flags, combined with bitwise OR.
        /// </summary>
        private const uint ModAlt = 0x1, ModControl = 0x2, ModShift = 0x4, ModWin = 0x8, ModNoRepeat = 0x4000;
        private HwndSource? _source;
        /// <summary>
        /// Non-zero only while a RegisterHotKey call has succeeded; Release relies on it to know
        /// whether to unregister.
        /// </summary>
        private IntPtr _hwnd;

        /// <summary>
        /// Calling this again does nothing, because _hwnd is already zero and _source already null.
        /// </summary>
        private void Release()
        {
            if (_hwnd != IntPtr.Zero) UnregisterHotKey(_hwnd, HotkeyId);
            _hwnd = IntPtr.Zero;
            _source?.RemoveHook(WndProc);
            _source = null;
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Other messages pass through untouched. Setting handled marks the hotkey message as
            // consumed.
            if (msg == WmHotkey && wParam.ToInt32() == HotkeyId)
            {
                HotkeyPressed?.Invoke();
                handled = true;
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Splits on '+', trims parts and drops empty ones, case-insensitively. Modifiers are ORed,
        /// and any other part is read as a WPF Key name, with the last one winning. For example,
        /// "Ctrl+Shift+V" gives modifiers 0x2|0x4 = 0x6 and the virtual key for V. "Ctrl+Shift"
        /// gives key 0 and returns false, as does a null binding. "Ctrl+Foo" returns false at the
        /// failed parse.
        /// </summary>
        private static bool TryParseBinding(string binding, out uint modifiers, out uint virtualKey)
        {
            modifiers = 0;
            virtualKey = 0;
            foreach (var part in (binding ?? "").Split('+', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
            {
                switch (part.ToLowerInvariant())
                {
                    case "ctrl" or "control": modifiers |= ModControl; break;
                    case "alt": modifiers |= ModAlt; break;
                    case "shift": modifiers |= ModShift; break;
                    case "win": modifiers |= ModWin; break;
                    default:
                        // A digit is the top-row key (Key.D0-D9), not the enum value it would parse as.
                        var name = part.Length == 1 && char.IsAsciiDigit(part[0]) ? "D" + part : part;
                        if (!Enum.TryParse<System.Windows.Input.Key>(name, true, out var key)) return false;
                        // Maps the WPF Key to its Win32 virtual-key code. A key with no mapping
                        // yields 0, which then fails the final check.
                        virtualKey = (uint)System.Windows.Input.KeyInterop.VirtualKeyFromKey(key);
                        break;
                }
            }
            return virtualKey != 0;
        }

        /// <summary>
        /// RegisterHotKey returns false when the combination is already registered elsewhere.
        /// Register then leaves _hwnd zero.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);
    }
}
