using System.Windows;

namespace EvlaVio.UI.Views
{
    /// <summary>Shows the recovery code of a recovery file that was just saved.</summary>
    public partial class RecoveryCodeDialog : Window
    {
        public RecoveryCodeDialog(string code, string savePath)
        {
            InitializeComponent();
            CodeText.Text = code;
            PathText.Text = "Recovery file saved to: " + savePath;
        }

        private void Copy_Click(object sender, RoutedEventArgs e) => App.CopySecretToClipboard(CodeText.Text);
    }
}
