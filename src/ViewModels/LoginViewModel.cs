using System.Runtime.InteropServices;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using EvlaVio.Core.Auth;
using EvlaVio.Core.Crypto;
using EvlaVio.Core.Models;
using EvlaVio.Core.Services;
using EvlaVio.Core.Storage;

namespace EvlaVio.UI.ViewModels;

public sealed partial class LoginViewModel : BaseViewModel
{
    private readonly VaultService _vault;

    // Injected by LoginPage after construction.
    public Controls.RevealPasswordBox? PasswordBoxRef { get; set; }

    [ObservableProperty] private string _vaultName = "My Vault";
    [ObservableProperty] private bool   _showForgotHint;
    [ObservableProperty] private string _lockoutMessage = "";
    [ObservableProperty] private bool   _unlockSucceeded;
    [ObservableProperty] private bool   _isWindowsHelloAvailable;

    public LoginViewModel(VaultService vault) => _vault = vault;

    public async Task CheckWindowsHelloAsync()
    {
        // This is the only place IsWindowsHelloAvailable is set to true.
        var provider = new WindowsHelloAuthProvider();
        IsWindowsHelloAvailable = await provider.IsAvailableAsync();
    }

    [RelayCommand]
    private async Task UnlockWithPasswordAsync()
    {
        // SecureString lives on the UI thread — read it here, on the UI thread.
        if (PasswordBoxRef is null || PasswordBoxRef.SecurePassword.Length == 0)
        {
            ErrorMessage = "Please enter your master password.";
            HasError     = true;
            return;
        }

        // Checked before the password is copied out, so no password bytes are created while locked
        // out.
        if (_vault.IsUnlockLockedOut)
        {
            // F0 rounds, so 29.6 seconds remaining reads "30s".
            LockoutMessage = $"Too many failed attempts. Wait {_vault.LockoutRemaining.TotalSeconds:F0}s.";
            ErrorMessage   = LockoutMessage;
            HasError       = true;
            return;
        }

        // Convert SecureString → byte[] on the UI thread only. The plaintext char array
        // is zeroed inside SecureMemory.CharArrayToBytes; only the derived bytes survive.
        var passwordBytes = ReadPasswordBytesOnUIThread();
        if (passwordBytes is null || passwordBytes.Length == 0)
        {
            ErrorMessage = "Please enter your master password.";
            HasError     = true;
            return;
        }

        IsBusy        = true;
        ErrorMessage  = "";
        HasError      = false;
        LockoutMessage = "";
        StatusMessage  = "";
        // Reset so the next success is a real change; the generated setter raises PropertyChanged
        // only when the value differs.
        UnlockSucceeded = false;

        try
        {
            if (!_vault.IsConnected)
            {
                // Returning here still runs finally, which clears IsBusy; TryReconnectAsync has
                // already set the error.
                if (!await TryReconnectAsync()) return;
            }

            StatusMessage = "Verifying…";
            bool ok = await _vault.UnlockWithPasswordAsync(passwordBytes);

            // MUST clear StatusMessage before UnlockSucceeded — MainWindow navigates to
            // VaultPage on PropertyChanged("UnlockSucceeded"), so the handler runs
            // synchronously inside this assignment. If StatusMessage is cleared after the
            // assignment the unlock spinner flashes for one extra dispatcher frame.
            StatusMessage = "";
            if (ok)
            {
                UnlockSucceeded = true;
            }
            else
            {
                ShowForgotHint = true;
                // The failure just recorded may be the one that starts the lockout, so check
                // again.
                if (_vault.IsUnlockLockedOut)
                    LockoutMessage = $"Too many failures. Wait {_vault.LockoutRemaining.TotalSeconds:F0}s before retrying.";
                // The box is emptied after every rejected password.
                PasswordBoxRef?.Clear();
                ErrorMessage = "Incorrect password.";
                HasError     = true;
            }
        }
        catch (InvalidOperationException ex) when (ex.Message.Contains("Too many"))
        {
            // Routing depends on the exception message text; other wording falls through to the
            // generic handler below.
            LockoutMessage = ex.Message;
            ErrorMessage   = ex.Message;
            HasError       = true;
        }
        catch (InvalidOperationException ex) when (ex.Message.Contains("license") || ex.Message.Contains("License"))
        {
            // Invalid/revoked license key — show the specific message, not the generic wrong-password prompt.
            ErrorMessage = ex.Message;
            HasError     = true;
        }
        catch (Exception ex) when (ex is System.Security.Cryptography.AuthenticationTagMismatchException
                                      or System.Security.Cryptography.CryptographicException)
        {
            // A crypto failure is handled the same as a false result from UnlockWithPasswordAsync.
            ShowForgotHint = true;
            if (_vault.IsUnlockLockedOut)
                LockoutMessage = $"Too many failures. Wait {_vault.LockoutRemaining.TotalSeconds:F0}s before retrying.";
            PasswordBoxRef?.Clear();
            ErrorMessage = "Incorrect password.";
            HasError     = true;
        }
        catch (VaultConfigCorruptException)
        {
            ErrorMessage = "The vault configuration file appears corrupt. " +
                           "If you have a backup (.avr recovery key), use it to restore access.";
            HasError = true;
        }
        catch (Exception ex)
        {
            ErrorMessage = ErrorTranslator.Translate(ex, "unlocking vault");
            HasError     = true;
        }
        finally
        {
            // Safety net: cleared already on the success path above; this covers the
            // error and lockout paths where StatusMessage was never explicitly cleared.
            StatusMessage = "";
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task UnlockWithWindowsHelloAsync()
    {
        IsBusy        = true;
        ErrorMessage  = "";
        HasError      = false;

        try
        {
            if (!_vault.IsConnected)
            {
                // Replaced at once by TryReconnectAsync's own status text, or cleared when no
                // connection is saved.
                StatusMessage = "Connecting to NAS...";
                if (!await TryReconnectAsync()) return;
            }

            StatusMessage = "Authenticating with Windows Hello...";
            var provider = new WindowsHelloAuthProvider();
            // The key bytes are zeroed in the inner finally on every path, including cancel and an
            // exception from the unlock.
            var result = await provider.AuthenticateAsync();

            try
            {
                if (!result.IsSuccess)
                {
                    // A user cancel ends quietly, with no error shown.
                    if (result.Status != AuthResultStatus.UserCancelled)
                    {
                        ErrorMessage = result.Message;
                        HasError = true;
                    }
                    return;
                }

                StatusMessage = "Verifying...";
                // KeyBytes is taken as set whenever IsSuccess is true.
                bool ok = await _vault.UnlockWithPasswordAsync(result.KeyBytes!);
                if (ok)
                {
                    UnlockSucceeded = true;
                }
                else
                {
                    ErrorMessage = "Windows Hello succeeded, but the stored password was invalid. Please log in with your text password to re-enable.";
                    HasError     = true;
                    
                    // Stale data in OS vault. Clean up and disable Windows Hello since the password wasn't accepted.
                    WindowsHelloSetupService.Disable();
                    // Hides the Hello option; only CheckWindowsHelloAsync can set it back to true.
                    IsWindowsHelloAvailable = false;
                }
            }
            finally
            {
                if (result?.KeyBytes != null)
                    System.Security.Cryptography.CryptographicOperations.ZeroMemory(result.KeyBytes);
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = ErrorTranslator.Translate(ex, "Windows Hello");
            HasError     = true;
        }
        finally
        {
            StatusMessage = "";
            IsBusy = false;
        }
    }

    // ── Helpers ─────────────────────────────────────────────────────────────

    /// <summary>
    /// Reconnects using the first saved NAS config. On failure sets ErrorMessage and returns false.
    /// </summary>
    private async Task<bool> TryReconnectAsync()
    {
        // Only the first saved connection is tried, so the order of Connections decides which
        // device is used.
        var connections = _vault.Settings.Connections;
        if (connections is null || connections.Count == 0)
        {
            ErrorMessage = "No NAS connection configured. Open Settings to add one.";
            HasError     = true;
            StatusMessage = "";
            return false;
        }

        StatusMessage = "Reconnecting to NAS…";
        try
        {
            await _vault.ConnectAsync(connections[0]);
            StatusMessage = "";
            return true;
        }
        catch (Exception ex)
        {
            StatusMessage = "";
            ErrorMessage  = ErrorTranslator.Translate(ex, "connecting to NAS");
            HasError      = true;
            return false;
        }
    }

    /// <summary>
    /// Called by LoginPage after the RecoveryKeyBanner verifies the recovery key against
    /// the current NAS connection and vault config. Unlocks the vault with the recovered
    /// password and navigates to VaultPage (via UnlockSucceeded → PropertyChanged).
    /// </summary>
    public async Task<bool> UnlockWithRecoveredPasswordAsync(byte[] passwordBytes)
    {
        IsBusy       = true;
        ErrorMessage = "";
        HasError     = false;
        StatusMessage = "Verifying recovery key…";

        try
        {
            if (!_vault.IsConnected)
            {
                if (!await TryReconnectAsync()) return false;
            }

            bool ok = await _vault.UnlockWithPasswordAsync(passwordBytes);
            StatusMessage = "";
            if (ok)
            {
                UnlockSucceeded = true;
            }
            return ok;
        }
        catch (Exception ex) when (ex is System.Security.Cryptography.AuthenticationTagMismatchException
                                      or System.Security.Cryptography.CryptographicException)
        {
            // Unlike the password path, this neither shows the forgot hint nor clears the password
            // box.
            ErrorMessage = "Invalid recovery key. The key does not match this vault.";
            HasError     = true;
            return false;
        }
        catch (Exception ex)
        {
            ErrorMessage = ErrorTranslator.Translate(ex, "recovery unlock");
            HasError     = true;
            return false;
        }
        finally
        {
            StatusMessage = "";
            IsBusy = false;
        }
    }

    /// <summary>
    /// MUST be called from the UI thread only. SecureString is not thread-safe.
    /// Converts the SecureString to a byte[] and immediately zeros the intermediate char array.
    /// </summary>
    private byte[]? ReadPasswordBytesOnUIThread()
    {
        if (PasswordBoxRef is null || PasswordBoxRef.SecurePassword.Length == 0)
            return null;

        // Starts at zero so the finally frees only a BSTR that was actually allocated.
        nint ptr = nint.Zero;
        try
        {
            ptr = Marshal.SecureStringToBSTR(PasswordBoxRef.SecurePassword);
            int bstrLen  = Marshal.ReadInt32(ptr, -4);   // length prefix is 4 bytes before BSTR pointer
            // The prefix counts bytes without the terminator: a 10-character password gives 20, so
            // 10 chars.
            int charLen  = bstrLen / 2;
            var chars    = new char[charLen];
            for (int i = 0; i < charLen; i++)
                chars[i] = (char)Marshal.ReadInt16(ptr, i * 2);

            // CharArrayToBytes zeros the char array before returning.
            return SecureMemory.CharArrayToBytes(chars);
        }
        finally
        {
            // ZeroFreeBSTR wipes the unmanaged copy before freeing it, even if copying threw.
            if (ptr != nint.Zero) Marshal.ZeroFreeBSTR(ptr);
        }
    }
}
