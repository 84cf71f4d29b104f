/*
 * Code-behind for the About window: a draggable custom title bar, a close button, and a license
 * button. The license button opens a LICENSE file next to the executable with the shell's default
 * handler, and falls back to a built-in license text in a message box when the file is missing or
 * cannot be opened.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using EvlaVio.Core.Models;

namespace EvlaVio.UI.Views
{
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is pressed, so the check keeps a late or
            // synthetic event from raising an exception.
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void LicenseButton_Click(object sender, RoutedEventArgs e)
        {
            // The file is looked up in the application's base directory, not the current working
            // directory.
            string licensePath = Path.Combine(AppContext.BaseDirectory, "LICENSE");
            if (File.Exists(licensePath))
            {
                try
                {
                    // UseShellExecute lets the shell pick the application registered for the file,
                    // since the path itself is not an executable.
                    Process.Start(new ProcessStartInfo(licensePath) { UseShellExecute = true });
                }
                catch
                {
                    // Any launch failure, such as no handler being associated, falls back to the
                    // same built-in text as a missing file.
                    ShowLicenseInDialog();
                }
            }
            else
            {
                ShowLicenseInDialog();
            }
        }

        private static void ShowLicenseInDialog()
        {
            MessageBox.Show(
                "Commercial License\n\n" +
                "Copyright (c) 2026 QuaroLia. All rights reserved.\n\n" +
                "This software is proprietary and licensed, not sold. Use of this software is governed " +
                "by the Commercial License Agreement provided at the time of purchase or activation.\n\n" +
                "Unauthorized copying, distribution, modification, reverse engineering, or sublicensing " +
                "of this software, in whole or in part, is strictly prohibited.\n\n" +
                "THE SOFTWARE IS PROVIDED \"AS IS\", WITHOUT WARRANTY OF ANY KIND. IN NO EVENT SHALL THE " +
                "AUTHORS OR COPYRIGHT HOLDERS BE LIABLE FOR ANY CLAIM, DAMAGES OR OTHER LIABILITY ARISING " +
                "FROM THE USE OF THIS SOFTWARE.",
                "QuaroLia — Commercial License",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
