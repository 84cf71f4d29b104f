using System.Security.Cryptography;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using EvlaVio.Core.Crypto;
using EvlaVio.Core.Models;
using EvlaVio.Core.Services;
using EvlaVio.Core.Storage;
using EvlaVio.UI.Controls;

namespace EvlaVio.UI.ViewModels;

/// <summary>First run: the NAS connection and the master password; creates the vault when the share has none.</summary>
public sealed partial class VaultSetupViewModel : BaseViewModel
{
    private readonly VaultService _vault;

    // Set by the wizard window.
    public RevealPasswordBox NasPasswordBox { get; set; } = null!;
    public RevealPasswordBox MasterPasswordBox { get; set; } = null!;
    public RevealPasswordBox ConfirmPasswordBox { get; set; } = null!;

    [ObservableProperty] private string _nasHost = "";
    [ObservableProperty] private string _nasShare = "";
    [ObservableProperty] private string _nasUsername = "";
    [ObservableProperty] private string _nasDomain = "WORKGROUP";
    [ObservableProperty] private string _nasVaultRoot = "evlavio";
    [ObservableProperty] private int _nasPort = 445;
    [ObservableProperty] private string _nasTestStatus = "";
    [ObservableProperty] private bool _completed;

    public VaultSetupViewModel(VaultService vault) => _vault = vault;

    [RelayCommand]
    private async Task TestConnectionAsync()
    {
        NasTestStatus = "Testing…";
        try
        {
            using var test = new SmbStorage(NasHost.Trim(), NasShare.Trim(), NasVaultRoot.Trim(),
                NasUsername.Trim(), NasPasswordBox.Password, NasDomain.Trim(), NasPort);
            await test.ConnectAsync();
            await test.DisconnectAsync();
            NasTestStatus = $"✓ Connected to \\\\{NasHost}\\{NasShare}";
        }
        catch (Exception ex)
        {
            NasTestStatus = "✗ " + ErrorTranslator.Translate(ex, "testing connection");
        }
    }

    [RelayCommand]
    private async Task FinishAsync()
    {
        if (string.IsNullOrWhiteSpace(NasHost) || string.IsNullOrWhiteSpace(NasShare))
        { SetError("Enter the NAS host and share."); return; }

        IsBusy = true;
        ClearError();
        byte[]? password = null;
        try
        {
            var nasPassword = NasPasswordBox.Password;
            var connection = new NasConnectionConfig
            {
                Host = NasHost.Trim(),
                ShareName = NasShare.Trim(),
                Username = NasUsername.Trim(),
                Domain = NasDomain.Trim(),
                VaultRoot = NasVaultRoot.Trim(),
                Port = NasPort,
                EncryptedPassword = nasPassword.Length > 0
                    ? ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(nasPassword), null, DataProtectionScope.CurrentUser)
                    : Array.Empty<byte>(),
                DisplayName = $"{NasHost.Trim()}\\{NasShare.Trim()}",
            };

            StatusMessage = "Connecting…";
            await _vault.ConnectAsync(connection);
            if (!_vault.VaultExists)
            {
                if (MasterPasswordBox.Password.Length == 0 || MasterPasswordBox.Password != ConfirmPasswordBox.Password)
                { StatusMessage = ""; SetError("This share holds no vault yet: enter the new master password twice."); return; }
                StatusMessage = "Creating the vault…";
                password = SecureMemory.CharArrayToBytes(MasterPasswordBox.Password.ToCharArray());
                await _vault.CreateVaultAsync(password);
            }

            _vault.Settings.Connections.Add(connection);
            await _vault.SaveSettingsAsync();
            StatusMessage = "";
            Completed = true;
        }
        catch (Exception ex)
        {
            StatusMessage = "";
            SetError(ErrorTranslator.Translate(ex, "setting up the vault"));
        }
        finally
        {
            if (password != null) CryptographicOperations.ZeroMemory(password);
            IsBusy = false;
        }
    }
}
