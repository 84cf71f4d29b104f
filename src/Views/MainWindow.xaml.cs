using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EvlaVio.Core.Models;
using EvlaVio.Core.Services;
using EvlaVio.UI.ViewModels;

namespace EvlaVio.UI.Views
{
    /// <summary>The vault browser. Closing it hides it to the tray.</summary>
    public partial class MainWindow : Window
    {
        private readonly VaultBrowserViewModel _vm;
        private readonly VaultService _vault;

        public MainWindow(VaultBrowserViewModel vm, VaultService vault)
        {
            InitializeComponent();
            _vm = vm;
            _vault = vault;
            DataContext = vm;
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Application shutdown closes the window regardless of this cancel.
            e.Cancel = true;
            Hide();
            base.OnClosing(e);
        }

        private void EntryList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _vm.SelectedEntries.Clear();
            _vm.SelectedEntries.AddRange(EntryList.SelectedItems.Cast<VaultEntry>());
        }

        private void EntryList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (ItemsControl.ContainerFromElement(EntryList, (DependencyObject)e.OriginalSource) is ListViewItem { Content: VaultEntry entry })
                _vm.OpenEntryCommand.Execute(entry);
        }

        private async void EntryList_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetData(DataFormats.FileDrop) is string[] paths)
                await _vm.DropUploadAsync(paths);
        }

        private void Unlock_Click(object sender, RoutedEventArgs e) =>
            new LoginWindow(App.GetService<LoginViewModel>()) { Owner = this }.ShowDialog();

        private void Lock_Click(object sender, RoutedEventArgs e) => _vault.LockVault();

        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            new SettingsWindow(App.GetService<SettingsViewModel>()) { Owner = this }.ShowDialog();
            _vm.RefreshLicenseBanner();
        }

        private void About_Click(object sender, RoutedEventArgs e) => new AboutWindow { Owner = this }.ShowDialog();

        private void Exit_Click(object sender, RoutedEventArgs e) => Application.Current.Shutdown();
    }
}
