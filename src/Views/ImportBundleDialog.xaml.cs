/*
 * Hosts the import-bundle form, with the given view model as its data context.
 */
using System.Windows;
using EvlaVio.UI.ViewModels;

namespace EvlaVio.UI.Views
{
    public partial class ImportBundleDialog : Window
    {
        public ImportBundleDialog(ImportBundleViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
        }
    }
}
