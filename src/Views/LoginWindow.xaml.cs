/*
 * Code-behind for the unlock window, with most logic in the view model. It hands the view model
 * the password box, hides the window 900 ms after a successful unlock, starts a Windows Hello
 * check when loaded, and submits on Enter. Closing, Escape and success hide the window instead of
 * closing it. Key-file recovery runs a modal dialog, tries to unlock with the recovered password,
 * and wipes those bytes whatever the outcome.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using EvlaVio.UI.ViewModels;

namespace EvlaVio.UI.Views
{
    public partial class LoginWindow : Window
    {
        private readonly LoginViewModel _vm;

        public LoginWindow(LoginViewModel vm)
        {
            InitializeComponent();
            _vm = vm;
            DataContext = vm;

            // Give the VM a direct reference to the PasswordBox for reliable password access
            _vm.PasswordBoxRef = PasswordBox;

            // The subscription lives as long as the view model and is never removed.
            _vm.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(LoginViewModel.UnlockSucceeded) && _vm.UnlockSucceeded)
                {
                    // Brief delay so the user sees the verified state before the window closes
                    var timer = new System.Windows.Threading.DispatcherTimer
                    {
                        Interval = TimeSpan.FromMilliseconds(900)
                    };
                    // The timer stops itself on its first tick, so the hide happens exactly once
                    // per success.
                    timer.Tick += (_, _) =>
                    {
                        timer.Stop();
                        Hide();
                    };
                    timer.Start();
                }
            };

            // Check for Windows Hello on load
            Loaded += async (_, _) => await _vm.CheckWindowsHelloAsync();
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Hide();

        private void MinimizeButton_Click(object sender, RoutedEventArgs e) =>
            WindowState = WindowState.Minimized;

        // Auto-submit on Enter
        private void PasswordBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Executes the command directly without checking CanExecute first.
            if (e.Key == Key.Return)
                _vm.UnlockWithPasswordCommand.Execute(null);
        }

        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // Clear error as soon as user starts typing
            if (_vm.HasError && PasswordBox.SecurePassword.Length > 0)
            {
                _vm.HasError = false;
                _vm.ErrorMessage = "";
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // The base handler still runs after the hide, so other key handling is not suppressed.
            if (e.Key == Key.Escape) Hide();
            base.OnKeyDown(e);
        }

        private async void RecoverWithKeyFile_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new RecoveryLoginDialog { Owner = this };
            bool? ok = dlg.ShowDialog();
            // A cancelled dialog or one that produced no bytes leaves the vault state unchanged.
            if (ok != true || dlg.RecoveredPasswordBytes == null)
                return;

            var pw = dlg.RecoveredPasswordBytes;
            try
            {
                // Success returns silently; the finally block still wipes the bytes.
                if (await _vm.UnlockWithRecoveredPasswordAsync(pw))
                    return;

                MessageBox.Show(
                    "The recovery file and code are valid, but the password they contain does not "
                        + "match this vault.\n\nMake sure you are using the recovery file generated for "
                        + "this specific vault.",
                    "Recovery Failed",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            finally
            {
                // Zeroes the recovered password in place after success, mismatch or an exception
                // from the unlock call.
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(pw);
            }
        }

        private void BareMetalRecovery_Click(object sender, RoutedEventArgs e)
        {
            // Opens modally, owned by this window, and its result is not used.
            var dlg = new VaultRecoveryToolWindow { Owner = this };
            dlg.ShowDialog();
        }
    }
}
