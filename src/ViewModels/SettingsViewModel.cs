/*
 * Backs a settings screen by copying the vault's stored settings into bindable properties at
 * construction, then writing each group back to _vault.Settings and persisting it with
 * SaveSettingsAsync when its save command runs. Passwords are read from RevealPasswordBox controls
 * that the view assigns to the public properties. They are turned into UTF-8 byte arrays and
 * zeroed after use for Windows Hello setup, password change and recovery-key generation. NAS
 * details are checked with a throwaway SmbStorage, and on save the password is DPAPI-encrypted and
 * the connection is stored at index 0 of Connections. License commands call the license service
 * and then rebuild the display strings through RefreshLicenseDisplay. Most commands set IsBusy and
 * turn exceptions into SetError text.
 */
using EvlaVio.Core.Crypto;
using EvlaVio.Core.Models;
using EvlaVio.Core.Services;
using EvlaVio.Core.Storage;
using EvlaVio.Core.Licensing;
using EvlaVio.UI.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows.Threading;

namespace EvlaVio.UI.ViewModels;

/// <summary>Settings page — NAS connection, general, privacy, license and security preferences.</summary>
public sealed partial class SettingsViewModel : BaseViewModel
{
    /// <summary>
    /// Source of Settings and of the vault operations; the constructor reads Settings through
    /// LoadFromSettings, so it must be non-null by the time this view model is built.
    /// </summary>
    private readonly VaultService _vault;
    /// <summary>
    /// Holds whatever optional service the constructor received, including null; every license
    /// command and RefreshLicenseDisplay checks it for null before use.
    /// </summary>
    private readonly LicenseService _license;
    /// <summary>
    /// Optional; SavePrivacySettingsAsync calls it with ?. so a missing service just means the new
    /// hotkey is not registered.
    /// </summary>
    private readonly GlobalHotkeyService? _hotkeyService;

    // Named references to the view's password boxes.
    public RevealPasswordBox NasPasswordBox { get; set; } = null!;
    /// <summary>
    /// These start as null! and are expected to be set by the view; the commands still test each
    /// box for null and treat a missing box like an empty one.
    /// </summary>
    public RevealPasswordBox RecoveryPasswordBox { get; set; } = null!;
    public RevealPasswordBox WindowsHelloPasswordBox { get; set; } = null!;
    public RevealPasswordBox CurrentPasswordBox { get; set; } = null!;
    public RevealPasswordBox NewPasswordBox { get; set; } = null!;
    public RevealPasswordBox ConfirmNewPasswordBox { get; set; } = null!;

    /// <summary>
    /// Defaults here only last until the constructor's LoadFromSettings overwrites them with the
    /// stored values.
    /// </summary>
    [ObservableProperty] private int _autoLockMinutes = 15;
    [ObservableProperty] private bool _startWithWindows = true;
    [ObservableProperty] private bool _startMinimized = true;
    [ObservableProperty] private bool _clipboardClear = true;
    [ObservableProperty] private int _clipboardClearSec = 30;
    [ObservableProperty] private DisguiseProfile _disguiseProfile;
    [ObservableProperty] private bool _showTrayIcon = true;
    /// <summary>
    /// Trimmed before it is stored and passed to the hotkey service on privacy save.
    /// </summary>
    [ObservableProperty] private string _hotkeyBinding = "Ctrl+Shift+V";

    // NAS connection fields
    [ObservableProperty] private string _nasHost    = "";
    [ObservableProperty] private string _nasShare   = "";
    [ObservableProperty] private string _nasUsername = "";
    /// <summary>
    /// NAS defaults stay in place unless at least one saved connection exists for LoadFromSettings
    /// to copy from.
    /// </summary>
    [ObservableProperty] private string _nasDomain   = "WORKGROUP";
    [ObservableProperty] private string _nasVaultRoot = "evlavio";
    /// <summary>
    /// 445 is the standard SMB port.
    /// </summary>
    [ObservableProperty] private int    _nasPort     = 445;
    /// <summary>
    /// Both flags are reset to false when a test starts, and exactly one of them is set to true
    /// when it ends.
    /// </summary>
    [ObservableProperty] private string _nasTestStatus = "";
    [ObservableProperty] private bool   _nasTestSuccess;
    [ObservableProperty] private bool   _nasTestFailed;

    // License
    [ObservableProperty] private string _licenseKey          = "";
    [ObservableProperty] private string _licenseEdition      = "Standard";
    /// <summary>
    /// True only for the Valid, ExpiringSoon and GracePeriod statuses, or when no license service
    /// exists; it also drives CanDeactivate.
    /// </summary>
    [ObservableProperty] private bool   _licenseActive;
    [ObservableProperty] private string _licenseCustomer     = "—";
    [ObservableProperty] private string _licenseExpiry       = "—";
    [ObservableProperty] private string _licenseSeats        = "—";
    /// <summary>
    /// Shown truncated to its first 16 characters plus an ellipsis.
    /// </summary>
    [ObservableProperty] private string _licenseMachineId    = "—";
    [ObservableProperty] private bool   _canDeactivate;

    /// <summary>
    /// Used only as activation input and cleared after a successful activation.
    /// </summary>
    [ObservableProperty] private string _activationName = "";
    [ObservableProperty] private string _activationCompany = "";
    [ObservableProperty] private string _activationEmail = "";

    // Vault verifier
    [ObservableProperty] private int    _verifierProgress;
    [ObservableProperty] private string _verifierStatus = "";
    [ObservableProperty] private bool   _isVerifierRunning;

    /// <summary>
    /// Read from WindowsHelloSetupService.IsSetup at construction and again after a password
    /// change.
    /// </summary>
    [ObservableProperty] private bool _isWindowsHelloEnabled;
    /// <summary>
    /// Filled in asynchronously by the constructor, so it stays false until the background check
    /// returns.
    /// </summary>
    [ObservableProperty] private bool _isWindowsHelloSupported;

    [RelayCommand]
    private async Task ToggleWindowsHelloAsync()
    {
        // Acts as a toggle: the current flag decides whether to disable, which needs no password,
        // or to enable, which first proves the master password.
        if (IsWindowsHelloEnabled)
        {
            // Disable Windows Hello
            EvlaVio.Core.Auth.WindowsHelloSetupService.Disable();
            IsWindowsHelloEnabled = false;
            StatusMessage = "Windows Hello disabled.";
        }
        else
        {
            // Enable Windows Hello — need password
            if (WindowsHelloPasswordBox == null || WindowsHelloPasswordBox.SecurePassword.Length == 0)
            {
                // Returns before IsBusy is set, so a missing password never leaves the page busy.
                SetError("Enter your master password to enable Windows Hello.");
                return;
            }

            IsBusy = true;
            ClearError();
            StatusMessage = "Enabling Windows Hello...";

            try
            {
                // The inner try/finally zeroes these bytes on every path out, including the early
                // return for a wrong password and any exception from setup.
                byte[] pwBytes = GetSecureBytes(WindowsHelloPasswordBox);
                try
                {
                    // Verifying first means setup is never given a password the vault rejects.
                    if (!await _vault.VerifyPasswordAsync(pwBytes))
                    {
                        SetError("Incorrect master password.");
                        return;
                    }

                    // Receives the same bytes that were just verified; they are wiped only after
                    // this call completes.
                    await EvlaVio.Core.Auth.WindowsHelloSetupService.SetupAsync(pwBytes);
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(pwBytes);
                }
                // Reached only when verification passed and setup did not throw; the early return
                // above still runs the outer finally that clears IsBusy.
                IsWindowsHelloEnabled = true;
                WindowsHelloPasswordBox.Clear();
                StatusMessage = "Windows Hello enabled successfully.";
            }
            catch (Exception ex)
            {
                SetError("Failed to enable Windows Hello: " + ex.Message);
            }
            finally
            {
                IsBusy = false;
            }
        }
    }

    /// <summary>
    /// Loads stored settings first so the bound fields are populated before the view sees them. The
    /// Windows Hello support check then runs on the thread pool while the constructor returns.
    /// </summary>
    public SettingsViewModel(VaultService vault, LicenseService? licenseService = null, GlobalHotkeyService? hotkeyService = null)
    {
        _vault   = vault;
        _license = licenseService!;
        _hotkeyService = hotkeyService;
        LoadFromSettings();
        
        IsWindowsHelloEnabled = EvlaVio.Core.Auth.WindowsHelloSetupService.IsSetup;
        
        // The result is marshalled back with Dispatcher.Invoke because IsWindowsHelloSupported is
        // a bound property and must change on the UI thread.
        _ = Task.Run(() =>
        {
            bool supported = EvlaVio.Core.Auth.WindowsHelloSetupService.IsSupported;
            System.Windows.Application.Current.Dispatcher.Invoke(() => IsWindowsHelloSupported = supported);
        });
    }

    // ------------------------------------------------------------------ 
    // Security — change master password
    // ------------------------------------------------------------------ 

    [RelayCommand]
    private async Task ChangePasswordAsync()
    {
        // All three boxes must be present and non-empty before the new/confirm match is checked.
        if (CurrentPasswordBox == null || CurrentPasswordBox.SecurePassword.Length == 0 ||
            NewPasswordBox == null || NewPasswordBox.SecurePassword.Length == 0 ||
            ConfirmNewPasswordBox == null || ConfirmNewPasswordBox.SecurePassword.Length == 0)
        {
            SetError("Please fill out all password fields.");
            return;
        }

        // A mismatch stops the command before any password is converted to bytes or sent to the
        // vault.
        if (NewPasswordBox.Password != ConfirmNewPasswordBox.Password)
        {
            SetError("New passwords do not match.");
            return;
        }

        IsBusy = true;
        ClearError();
        StatusMessage = "Changing master password...";

        // Declared outside the try so the finally block can zero whichever array was actually
        // created, even if the second conversion or the change itself fails.
        byte[]? currentPw = null;
        byte[]? newPw = null;

        try
        {
            // Convert SecureString to byte arrays
            currentPw = GetSecureBytes(CurrentPasswordBox);
            newPw = GetSecureBytes(NewPasswordBox);

            // Both boxes and the confirmation are cleared only after this call succeeds; on
            // failure their contents stay in place for another attempt.
            await _vault.ChangeMasterPasswordAsync(currentPw, newPw);

            CurrentPasswordBox.Clear();
            NewPasswordBox.Clear();
            ConfirmNewPasswordBox.Clear();
            
            StatusMessage = "Password changed successfully! The vault has been locked.";
            
            // Re-evaluate Windows Hello state
            IsWindowsHelloEnabled = EvlaVio.Core.Auth.WindowsHelloSetupService.IsSetup;
        }
        catch (Exception ex)
        {
            SetError("Failed to change password: " + ex.Message);
        }
        finally
        {
            // Runs on success and on failure, so neither plaintext password outlives the command.
            if (currentPw != null) CryptographicOperations.ZeroMemory(currentPw);
            if (newPw != null) CryptographicOperations.ZeroMemory(newPw);
            IsBusy = false;
        }
    }

    // ------------------------------------------------------------------ 
    // NAS connection
    // ------------------------------------------------------------------ 

    [RelayCommand]
    private async Task TestNasConnectionAsync()
    {
        // Shown immediately and replaced by either the success or the failure text below.
        NasTestStatus  = "Testing…";
        NasTestSuccess = false;
        NasTestFailed  = false;

        try
        {
            // Read from the password box as a plain string because SmbStorage takes the password
            // as a string.
            string pw = GetNasPassword();
            // A temporary storage built from the trimmed form fields; `using` disposes it.
            // Connecting and then disconnecting checks the host, share and credentials without
            // saving anything.
            using var test = new SmbStorage(
                NasHost.Trim(), NasShare.Trim(), NasVaultRoot.Trim(),
                NasUsername.Trim(), pw, NasDomain.Trim(), NasPort);

            await test.ConnectAsync();
            await test.DisconnectAsync();

            // Builds a UNC-style path such as \\host\share for the success message.
            NasTestStatus  = $"✓ Connected to \\\\{NasHost}\\{NasShare}";
            NasTestSuccess = true;
        }
        catch (Exception ex)
        {
            // ErrorTranslator turns the exception into user-facing text, with "testing connection"
            // as context.
            NasTestStatus  = "✗ " + ErrorTranslator.Translate(ex, "testing connection");
            NasTestFailed  = true;
        }
    }

    [RelayCommand]
    private async Task SaveConnectionAsync()
    {
        IsBusy = true;
        try
        {
            string pw = GetNasPassword();
            // An empty password is stored as an empty array rather than encrypted. A non-empty one
            // is protected with DPAPI under CurrentUser, so only the same Windows user can decrypt
            // it.
            byte[] encPw = pw.Length > 0
                ? ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(pw),
                                        null, DataProtectionScope.CurrentUser)
                : Array.Empty<byte>();

            // The match ignores case on host and share only, so saving "NAS01"/"Data" replaces a
            // stored "nas01"/"data" even if its port or vault root differs.
            var conn = BuildConnectionConfig(encPw);

            // Replace any existing connection to the same host and share
            _vault.Settings!.Connections.RemoveAll(c =>
                c.Host.Equals(conn.Host, StringComparison.OrdinalIgnoreCase) &&
                c.ShareName.Equals(conn.ShareName, StringComparison.OrdinalIgnoreCase));

            // Index 0 is the connection that start-up, reconnect and this page read.
            _vault.Settings.Connections.Insert(0, conn);
            // The list is changed in memory before this call; if persisting throws, the error is
            // shown but the in-memory list keeps the new order.
            await _vault.SaveSettingsAsync();

            StatusMessage = "Connection saved.";
            ClearError();
        }
        catch (Exception ex)
        {
            // An empty context string is passed because this failure can come from encryption or
            // from persistence.
            SetError(ErrorTranslator.Translate(ex, ""));
        }
        finally { IsBusy = false; }
    }

    // ------------------------------------------------------------------ 
    // General settings
    // ------------------------------------------------------------------ 

    [RelayCommand]
    private async Task SaveGeneralSettingsAsync()
    {
        IsBusy = true;
        try
        {
            // Only these five general fields are copied back; other settings keep their stored
            // values.
            _vault.Settings!.AutoLockMinutes  = AutoLockMinutes;
            _vault.Settings.StartWithWindows  = StartWithWindows;
            _vault.Settings.StartMinimized    = StartMinimized;
            _vault.Settings.ClipboardClear    = ClipboardClear;
            _vault.Settings.ClipboardClearSec = ClipboardClearSec;

            await _vault.SaveSettingsAsync();
            // Runs after a successful save, so a failed save leaves the Run registry entry
            // unchanged.
            ApplyStartupRegistry(StartWithWindows);

            StatusMessage = "Settings saved.";
            ClearError();
        }
        catch (Exception ex)
        {
            SetError(ErrorTranslator.Translate(ex, ""));
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task SavePrivacySettingsAsync()
    {
        IsBusy = true;
        try
        {
            // The disguise profile and tray-icon choices are only persisted here; the status text
            // asks for a restart to apply icon changes.
            _vault.Settings!.DisguiseProfile = DisguiseProfile;
            _vault.Settings.ShowTrayIcon = ShowTrayIcon;
            _vault.Settings.HotkeyBinding = HotkeyBinding.Trim();
            
            await _vault.SaveSettingsAsync();

            // Apply hotkey changes immediately
            if (System.Windows.Application.Current.MainWindow != null)
            {
                // The hotkey is registered against the main window's handle; if there is no main
                // window, the new binding is saved but not registered until something else
                // registers it.
                var hwnd = new System.Windows.Interop.WindowInteropHelper(System.Windows.Application.Current.MainWindow).Handle;
                _hotkeyService?.Register(_vault.Settings.HotkeyBinding, hwnd);
            }

            // Set only after persisting succeeded and the hotkey registration call returned.
            StatusMessage = "Privacy settings saved. Please restart the app to fully apply icon changes.";
            ClearError();
        }
        catch (Exception ex)
        {
            SetError(ErrorTranslator.Translate(ex, ""));
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void OpenNotices()
    {
        try
        {
            // Uses the running executable's folder and falls back to the app base directory if
            // GetDirectoryName returns null.
            string exeDir = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule!.FileName) 
                            ?? AppDomain.CurrentDomain.BaseDirectory;
            string noticesPath = Path.Combine(exeDir, "ThirdPartyNotices.txt");
            if (File.Exists(noticesPath))
            {
                // UseShellExecute opens the text file with whatever application Windows associates
                // with it.
                Process.Start(new ProcessStartInfo(noticesPath) { UseShellExecute = true });
            }
            else
            {
                SetError("ThirdPartyNotices.txt not found in application directory.");
            }
        }
        catch (Exception ex)
        {
            SetError(ErrorTranslator.Translate(ex, "opening notices"));
        }
    }

    [RelayCommand]
    private async Task ActivateLicenseAsync()
    {
        // All inputs are trimmed once here; the trimmed key is what gets activated, displayed and
        // persisted.
        string key   = LicenseKey.Trim();
        string name  = ActivationName.Trim();
        string email = ActivationEmail.Trim();
        string comp  = ActivationCompany.Trim();

        if (string.IsNullOrEmpty(key))
        {
            SetError("Please enter a license key.");
            return;
        }

        // For online activation, these are required
        if (string.IsNullOrEmpty(name))
        {
            SetError("Please enter your name.");
            return;
        }
        // The email check only requires an '@' somewhere in the text.
        if (string.IsNullOrEmpty(email) || !email.Contains('@'))
        {
            SetError("Please enter a valid email address.");
            return;
        }

        // Checked after the field validation, so input errors are reported before a missing
        // service.
        if (_license == null)
        {
            SetError("License service not available.");
            return;
        }

        IsBusy = true;
        ClearError();
        StatusMessage = "Activating…";

        try
        {
            // Online activation
            var (success, message) = await _license.ActivateAsync(key, name, email, comp);

            // On failure the message from the service is shown, and the stored key and the form
            // fields are left untouched.
            if (!success)
            {
                SetError(message);
            }
            else
            {
                // Only on success are the form fields cleared and the trimmed key written back.
                LicenseKey             = key;
                ActivationName         = "";
                ActivationCompany      = "";
                ActivationEmail        = "";

                // Persist the key so it survives a restart
                _vault.Settings!.LicenseKey    = key;
                // Key and status are persisted only after the service reports success.
                _vault.Settings.LicenseStatus  = "Active";
                await _vault.SaveSettingsAsync();

                RefreshLicenseDisplay();
                StatusMessage = "License activated successfully.";
            }
        }
        catch (Exception ex)
        {
            SetError(ErrorTranslator.Translate(ex, ""));
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task DeactivateLicenseAsync()
    {
        // Does nothing at all, not even a message, when no license service exists.
        if (_license == null) return;

        IsBusy = true;
        try
        {
            // The stored key is cleared only after the service call returns; if it throws, the
            // saved key and status remain as they were.
            await _license.DeactivateAsync();

            _vault.Settings!.LicenseKey    = "";
            _vault.Settings.LicenseStatus  = "Unlicensed";
            await _vault.SaveSettingsAsync();

            RefreshLicenseDisplay();
            StatusMessage = "License deactivated — seat released.";
        }
        catch (Exception ex)
        {
            SetError(ErrorTranslator.Translate(ex, ""));
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task RefreshLicenseAsync()
    {
        if (_license == null) return;

        IsBusy = true;
        ClearError();
        try
        {
            // A false result is not an error: the display is still rebuilt from the service's
            // cached state.
            bool refreshed = await _license.RefreshAsync();
            RefreshLicenseDisplay();
            StatusMessage = refreshed
                ? "License refreshed."
                : "Could not reach the license server — using cached status.";
        }
        catch (Exception ex)
        {
            SetError(ErrorTranslator.Translate(ex, ""));
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Rebuilds every license display property from the service's cached info and status. With no
    /// service, it shows an active Standard license that cannot be deactivated. Otherwise it shows
    /// "Corporate" when IsCorporate is true, "Standard" when info exists, and "Unlicensed" when
    /// info is null.
    /// </summary>
    private void RefreshLicenseDisplay()
    {
        if (_license == null)
        {
            LicenseEdition  = "Standard";
            LicenseActive   = true;
            CanDeactivate   = false;
            LicenseCustomer = "—";
            LicenseExpiry   = "—";
            LicenseSeats    = "—";
            LicenseMachineId = "—";
            return;
        }

        var info   = _license.CurrentInfo;
        var status = _license.CurrentStatus;

        // For example, a GracePeriod status still counts as active and allows deactivation, while
        // any status outside these three does neither.
        LicenseActive = status is LicenseStatus.Valid
                     or LicenseStatus.ExpiringSoon
                     or LicenseStatus.GracePeriod;

        CanDeactivate = LicenseActive;

        LicenseEdition   = info?.IsCorporate == true ? "Corporate"
                         : info != null              ? "Standard"
                         :                             "Unlicensed";
        LicenseCustomer  = info?.Customer ?? "—";
        // Keeps only the first 16 characters of the machine id, followed by an ellipsis.
        LicenseMachineId = _license.MachineId[..16] + "…";

        if (info != null)
        {
            // DateTime.MinValue means there is no expiry and is shown as a dash. Otherwise the
            // date is formatted; an ExpiringSoon license with DaysUntilExpiry 12 gets "  ⚠ 12d
            // remaining" appended, and a license in its grace period gets "  ⚠ Grace period".
            LicenseExpiry = info.ExpiryDate == DateTime.MinValue
                ? "—"
                : info.ExpiryDate.ToString("dd MMM yyyy")
                  + (status == LicenseStatus.ExpiringSoon
                     ? $"  ⚠ {info.DaysUntilExpiry}d remaining"
                     : status == LicenseStatus.GracePeriod
                        ? "  ⚠ Grace period"
                        : "");
            // Zero or negative seat counts display as a dash.
            LicenseSeats = info.Seats > 0 ? info.Seats.ToString() : "—";
        }
        else
        {
            LicenseExpiry = "—";
            LicenseSeats  = "—";
        }
    }

    // ------------------------------------------------------------------
    // Recovery key
    // ------------------------------------------------------------------

    [RelayCommand]
    private async Task GenerateRecoveryKeyAsync()
    {
        // Requires the master password because the recovery file is generated from it.
        if (RecoveryPasswordBox == null || RecoveryPasswordBox.SecurePassword.Length == 0)
        {
            SetError("Enter your master password to generate the recovery key.");
            return;
        }

        IsBusy = true;
        ClearError();
        StatusMessage = "Generating recovery key…";

        try
        {
            // Converted before the dialog opens; if the user cancels, the bytes are zeroed and the
            // command ends with no file written.
            byte[] pw = GetSecureBytes(RecoveryPasswordBox);

            // Show save-file dialog BEFORE zeroing the password so we can write the recovery file
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title      = "Save VaultNX Recovery Key File",
                Filter     = "VaultNX Recovery File (*.avr)|*.avr",
                FileName   = "VaultNX-Recovery.avr",
                DefaultExt = ".avr",
                InitialDirectory = Environment.GetFolderPath(
                    Environment.SpecialFolder.MyDocuments)
            };

            // ShowDialog returns a nullable bool, so both false and null count as cancel.
            if (dlg.ShowDialog() != true)
            {
                CryptographicOperations.ZeroMemory(pw);
                StatusMessage = "";
                return;
            }

            string savePath = dlg.FileName;

            // Generation and the file write run on the thread pool to keep the UI responsive; the
            // password bytes are zeroed after the file has been written.
            string recoveryCode = await Task.Run(() =>
            {
                var (code, recoveryFile) = VaultPasswordRecovery.GenerateRecoveryFile(pw);
                // Only the recovery file is written to the chosen path. The recovery code goes back
                // to the caller for display and is not written by this method.
                File.WriteAllBytes(savePath, recoveryFile);
                CryptographicOperations.ZeroMemory(pw);
                return code;
            });

            StatusMessage = "";
            ClearError();

            // Attach to the main window only when it is loaded and visible
            var dialog = new EvlaVio.UI.Views.RecoveryCodeDialog(recoveryCode, savePath);
            var mainWin = System.Windows.Application.Current?.MainWindow;
            if (mainWin != null && mainWin.IsLoaded && mainWin.IsVisible)
                dialog.Owner = mainWin;
            // Modal, so the busy state stays set until the user closes the recovery-code dialog.
            dialog.ShowDialog();
        }
        catch (Exception ex)
        {
            SetError(ErrorTranslator.Translate(ex, "generating recovery key"));
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task RunVaultVerifierAsync()
    {
        // Checked before any state changes, so a locked vault leaves the progress display as it
        // was.
        if (!_vault.IsUnlocked)
        {
            SetError("The vault must be unlocked to run the verifier.");
            return;
        }

        IsVerifierRunning = true;
        VerifierProgress = 0;
        VerifierStatus = "Starting cryptographic verification...";
        ClearError();

        try
        {
            // Progress<T> captures the synchronization context where it is created, here the UI
            // thread, so the callbacks can set bound properties directly.
            var progress = new Progress<int>(percent =>
            {
                VerifierProgress = percent;
                VerifierStatus = $"Verifying files... {percent}%";
            });

            var report = await _vault.VerifyCryptographicIntegrityAsync(progress);

            // A clean report is audited with a plain message; otherwise the counts go to the
            // status and a summary goes to the audit log.
            if (report.IsClean)
            {
                VerifierStatus = "Verification complete. All files are intact.";
                _vault.AuditLog(EvlaVio.Core.Services.AuditEvent.VaultVerified, "Vault verifier completed cleanly.");
            }
            else
            {
                int corrupted = report.CorruptedFiles.Count;
                int missing = report.MissingOnNas.Count;
                int unknown = report.UnknownOnNas.Count;
                
                VerifierStatus = $"Verification complete. Issues found: {corrupted} corrupted, {missing} missing, {unknown} unknown.";
                
                // At most ten corrupted names are listed; for 13 corrupted files the detail names
                // ten and adds "(and 3 more)".
                string detail = $"Corrupted: {string.Join(", ", report.CorruptedFiles.Take(10))}";
                if (report.CorruptedFiles.Count > 10)
                    detail += $" (and {report.CorruptedFiles.Count - 10} more)";
                
                _vault.AuditLog(EvlaVio.Core.Services.AuditEvent.VaultVerified, 
                    $"Vault verifier completed with issues. {detail}");
                    
                SetError($"Integrity issues detected:\n- {corrupted} corrupted files\n- {missing} missing files\n\nPlease check the audit log for details and restore from backup.");
            }
        }
        catch (Exception ex)
        {
            VerifierStatus = "Verification failed.";
            SetError(ErrorTranslator.Translate(ex, "running verifier"));
        }
        finally
        {
            // The status is cleared three seconds later only if progress reached 100; a failure
            // before that point leaves its message visible.
            IsVerifierRunning = false;
            // Clear status after 3 seconds
            if (VerifierProgress == 100)
            {
                await Task.Delay(3000);
                VerifierStatus = "";
            }
        }
    }

    /// <summary>Reads the last 200 lines of the audit log for display in the UI.</summary>
    public async Task<string> LoadAuditLogAsync()
    {
        // Opens the file with FileShare.ReadWrite so it can be read while another handle has it
        // open for writing.
        try
        {
            string logPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "VaultNX", "audit.log");

            // A missing file is reported as text rather than as an error.
            if (!File.Exists(logPath)) return "(No audit log found)";

            var lines = new List<string>();
            await using var fs = new FileStream(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(fs, System.Text.Encoding.UTF8);
            string? line;
            while ((line = await reader.ReadLineAsync()) != null)
                lines.Add(line);

            int skip = Math.Max(0, lines.Count - 200);
            return string.Join(Environment.NewLine, lines.GetRange(skip, lines.Count - skip));
        }
        catch (Exception ex)
        {
            // Errors are returned as the display text instead of being thrown to the caller.
            return "Error reading audit log: " + ex.Message;
        }
    }

    // ------------------------------------------------------------------ 
    // Helpers
    // ------------------------------------------------------------------ 

    private void LoadFromSettings()
    {
        // Assumes Settings is non-null; this runs from the constructor, before any command can
        // execute.
        var s = _vault.Settings!;
        AutoLockMinutes  = s.AutoLockMinutes;
        StartWithWindows = s.StartWithWindows;
        StartMinimized   = s.StartMinimized;
        ClipboardClear    = s.ClipboardClear;
        ClipboardClearSec = s.ClipboardClearSec;
        DisguiseProfile   = s.DisguiseProfile;
        ShowTrayIcon      = s.ShowTrayIcon;
        HotkeyBinding     = s.HotkeyBinding;

        // Only the first stored connection fills the form, and its password is not loaded back
        // into the box, so saving again without retyping it stores an empty password.
        if (s.Connections.Count > 0)
        {
            var c = s.Connections[0];
            NasHost      = c.Host;
            NasShare     = c.ShareName;
            NasUsername  = c.Username;
            NasDomain    = c.Domain;
            NasVaultRoot = c.VaultRoot;
            NasPort      = c.Port;
        }

        // The stored key is shown before RefreshLicenseDisplay fills in the other license fields.
        LicenseKey = s.LicenseKey;
        RefreshLicenseDisplay();
        
        // Ensure Machine ID is populated on startup even if license is invalid
        LicenseMachineId = _license != null ? (_license.MachineId.Length > 16 ? _license.MachineId[..16] + "…" : _license.MachineId) : "—";
    }

    /// <summary>
    /// Every text field is trimmed, matching what TestNasConnectionAsync uses, and the password
    /// arrives already encrypted from the caller.
    /// </summary>
    private NasConnectionConfig BuildConnectionConfig(byte[] encPw) => new()
    {
        Host            = NasHost.Trim(),
        ShareName       = NasShare.Trim(),
        Username        = NasUsername.Trim(),
        Domain          = NasDomain.Trim(),
        VaultRoot       = NasVaultRoot.Trim(),
        Port            = NasPort,
        EncryptedPassword = encPw,
        DisplayName     = $"{NasHost}\\{NasShare}"
    };

    /// <summary>
    /// Copies the SecureString into an unmanaged Unicode buffer, builds a managed string from it,
    /// and zeroes and frees the buffer in finally even if the copy throws. An absent box yields "".
    /// </summary>
    private string GetNasPassword()
    {
        if (NasPasswordBox == null) return "";
        var secure = NasPasswordBox.SecurePassword;
        IntPtr bstr = Marshal.SecureStringToGlobalAllocUnicode(secure);
        try { return Marshal.PtrToStringUni(bstr) ?? ""; }
        finally { Marshal.ZeroFreeGlobalAllocUnicode(bstr); }
    }

    /// <summary>
    /// The caller owns the returned bytes and is responsible for zeroing them; the intermediate
    /// char array is cleared here before returning.
    /// </summary>
    private static byte[] GetSecureBytes(RevealPasswordBox pb)
    {
        char[] chars = GetSecureChars(pb);
        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(chars);
        Array.Clear(chars, 0, chars.Length);
        return bytes;
    }

    /// <summary>
    /// Copies exactly SecurePassword.Length UTF-16 characters out of the BSTR, so a three-character
    /// password gives a three-element array, and the BSTR is zeroed and freed right after the copy.
    /// </summary>
    private static char[] GetSecureChars(RevealPasswordBox pb)
    {
        char[] chars = new char[pb.SecurePassword.Length];
        IntPtr bstr = Marshal.SecureStringToBSTR(pb.SecurePassword);
        Marshal.Copy(bstr, chars, 0, chars.Length);
        Marshal.ZeroFreeBSTR(bstr);
        return chars;
    }

    /// <summary>
    /// Uses the per-user Run key, so start-up applies only to the current Windows user; if the key
    /// cannot be opened, nothing happens.
    /// </summary>
    private static void ApplyStartupRegistry(bool enable)
    {
        string? exePath = Process.GetCurrentProcess().MainModule!.FileName;
        using var key = Microsoft.Win32.Registry.CurrentUser
            .OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", writable: true);
        if (key is null) return;

        // The path is quoted so paths containing spaces start correctly, and disabling ignores a
        // value that is already absent.
        if (enable) key.SetValue("VaultNX", $"\"{exePath}\"");
        else        key.DeleteValue("VaultNX", throwOnMissingValue: false);
    }
}
