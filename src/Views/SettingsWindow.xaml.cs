using System.Windows;
using EvlaVio.Core.Models;
using EvlaVio.UI.ViewModels;

namespace EvlaVio.UI.Views
{
    public partial class SettingsWindow : Window
    {
        private readonly SettingsViewModel _vm;

        public SettingsWindow(SettingsViewModel vm)
        {
            InitializeComponent();
            _vm = vm;
            DataContext = vm;
            vm.NasPasswordBox = NasPasswordBox;
            vm.RecoveryPasswordBox = RecoveryPasswordBox;
            vm.WindowsHelloPasswordBox = WindowsHelloPasswordBox;
            vm.CurrentPasswordBox = CurrentPasswordBox;
            vm.NewPasswordBox = NewPasswordBox;
            vm.ConfirmNewPasswordBox = ConfirmNewPasswordBox;
            DisguiseCombo.ItemsSource = Enum.GetValues<DisguiseProfile>();
            Loaded += ReloadAuditLog_Click;
        }

        private async void ReloadAuditLog_Click(object sender, RoutedEventArgs e) =>
            AuditLogText.Text = await _vm.LoadAuditLogAsync();
    }
}
