using System.IO;
using System.Security.Cryptography;
using System.Windows;
using Microsoft.Win32;
using EvlaVio.Core.Crypto;
using EvlaVio.Core.Services;

namespace EvlaVio.UI.Views
{
    /// <summary>Opens a recovery file with its code; the caller unlocks with the password it holds.</summary>
    public partial class RecoveryLoginDialog : Window
    {
        public RecoveryLoginDialog()
        {
            InitializeComponent();
        }

        /// <summary>The recovered master password; the caller zeroes it.</summary>
        public byte[]? RecoveredPasswordBytes { get; private set; }

        private void Browse_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog { Title = "Select recovery file", Filter = "VaultNX Recovery File (*.avr)|*.avr|All files|*.*" };
            if (dlg.ShowDialog() == true) FilePathText.Text = dlg.FileName;
        }

        private void Recover_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                RecoveredPasswordBytes = VaultPasswordRecovery.RecoverPassword(File.ReadAllBytes(FilePathText.Text.Trim()), CodeText.Text);
                DialogResult = true;
            }
            catch (CryptographicException)
            {
                ErrorText.Text = "The recovery code does not open this file, or the file is damaged.";
            }
            catch (Exception ex)
            {
                ErrorText.Text = ErrorTranslator.Translate(ex, "reading the recovery file");
            }
        }
    }
}
