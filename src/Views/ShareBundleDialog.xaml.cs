using System.Windows;
using EvlaVio.UI.ViewModels;

namespace EvlaVio.UI.Views
{
    public partial class ShareBundleDialog : Window
    {
        public ShareBundleDialog(ShareBundleViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
        }
    }
}
