using System.Security.Cryptography;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using EvlaVio.Core.Crypto;
using EvlaVio.Core.Licensing;
using EvlaVio.Core.Models;
using EvlaVio.Core.Services;

namespace EvlaVio.UI.Views
{
    /// <summary>
    /// Bare-metal recovery: connects to a NAS, unlocks with the master password and downloads the
    /// whole vault into a folder. It runs through a VaultService of its own that carries the app's
    /// licence service, so the licence check holds and the app's own connection is left alone.
    /// </summary>
    public partial class VaultRecoveryToolWindow : Window
    {
        private CancellationTokenSource? _cts;

        public VaultRecoveryToolWindow()
        {
            InitializeComponent();
        }

        private void BrowseDest_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFolderDialog { Title = "Choose the folder to recover the vault into" };
            if (dlg.ShowDialog() == true) DestText.Text = dlg.FolderName;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) => _cts?.Cancel();

        private async void Recover_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(HostText.Text) || string.IsNullOrWhiteSpace(DestText.Text) || !int.TryParse(PortText.Text, out var port))
            {
                StatusText.Text = "Enter the NAS host, a port number and the destination folder.";
                return;
            }

            RecoverButton.IsEnabled = false;
            _cts = new CancellationTokenSource();
            var progress = new BulkTransferProgress();
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
            timer.Tick += (_, _) =>
            {
                Progress.Value = progress.PercentBytes;
                StatusText.Text = $"{progress.StatusLine} — {progress.CurrentFileName}";
            };
            var password = SecureMemory.CharArrayToBytes(MasterPasswordBox.Password.ToCharArray());
            var nasPassword = NasPasswordBox.Password;
            await using var vault = new VaultService(App.Logger) { LicenseService = App.GetService<LicenseService>() };
            try
            {
                StatusText.Text = "Connecting…";
                await vault.ConnectAsync(new NasConnectionConfig
                {
                    Host = HostText.Text.Trim(),
                    ShareName = ShareText.Text.Trim(),
                    Username = UserText.Text.Trim(),
                    Domain = DomainText.Text.Trim(),
                    VaultRoot = RootText.Text.Trim(),
                    Port = port,
                    EncryptedPassword = nasPassword.Length > 0
                        ? ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(nasPassword), null, DataProtectionScope.CurrentUser)
                        : Array.Empty<byte>(),
                });
                if (!await vault.UnlockWithPasswordAsync(password))
                {
                    StatusText.Text = "The master password is incorrect.";
                    return;
                }

                timer.Start();
                var dest = DestText.Text;
                await Task.Run(() => vault.DownloadFolderAsync("/", dest, progress, _cts.Token));
                timer.Stop();
                Progress.Value = 100;
                StatusText.Text = $"Recovered {progress.FilesCompleted} file(s) into {DestText.Text}." +
                    string.Concat(progress.Failures.Select(f => $"\nFailed: {f.FileName} ({f.Error})"));
            }
            catch (OperationCanceledException) { StatusText.Text = "Recovery stopped."; }
            catch (Exception ex) { StatusText.Text = ErrorTranslator.Translate(ex, "recovering the vault"); }
            finally
            {
                timer.Stop();
                CryptographicOperations.ZeroMemory(password);
                RecoverButton.IsEnabled = true;
            }
        }
    }
}
