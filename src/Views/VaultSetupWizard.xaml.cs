/*
 * Hosts the NAS setup wizard on a VaultSetupViewModel. The constructor binds the view model and
 * hands it the three password boxes. The window closes with a true dialog result once the view
 * model reports Completed as true.
 */
using System.Windows;
using EvlaVio.UI.ViewModels;

namespace EvlaVio.UI.Views
{
    public partial class VaultSetupWizard : Window
    {
        public VaultSetupWizard(VaultSetupViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
            vm.NasPasswordBox = NasPasswordBox;
            vm.MasterPasswordBox = MasterPasswordBox;
            vm.ConfirmPasswordBox = ConfirmPasswordBox;
            // The wizard closes itself once the connection is saved.
            vm.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(VaultSetupViewModel.Completed) && vm.Completed)
                    DialogResult = true;
            };
        }
    }
}
