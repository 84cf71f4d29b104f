/*
 * Lists index entries whose payload files are missing, lets the user filter them, export them to a
 * text file, or prune them from the vault index. The full list stays in a field: search rebinds
 * the list view to a filtered copy, while cleanup, export and the counts always use the full list.
 * Cleanup runs the vault's prune on a worker thread, calls the caller's callback, then closes the
 * dialog with a true result.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using EvlaVio.Core.Models;
using EvlaVio.Core.Services;

namespace EvlaVio.UI.Views
{
    public partial class IntegrityDetailsDialog : Window
    {
        /// <summary>
        /// The unfiltered list; only the ListBox binding changes as the user searches.
        /// </summary>
        private readonly List<string> _allMissingFiles;
        private readonly VaultService _vault;
        private readonly Action? _onCleanCompleted;

        public IntegrityDetailsDialog(List<string> missingFiles, VaultService vault, Action? onCleanCompleted)
        {
            InitializeComponent();
            // A null argument becomes an empty list, so counts show zero and export writes an
            // empty file instead of throwing.
            _allMissingFiles = missingFiles ?? new List<string>();
            _vault = vault;
            _onCleanCompleted = onCleanCompleted;

            // N0 adds group separators and no decimals, so 1234 appears as "1,234" under an
            // English culture.
            TxtSummaryHeader.Text = $"{_allMissingFiles.Count:N0} file(s) in index missing from NAS";
            LstMissingFiles.ItemsSource = _allMissingFiles;
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }

        private void TxtSearch_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            string query = TxtSearch.Text.Trim();
            if (string.IsNullOrEmpty(query))
            {
                // Rebinding the original list restores the full view once the query is empty or
                // only whitespace.
                LstMissingFiles.ItemsSource = _allMissingFiles;
            }
            else
            {
                // Case-insensitive substring match on the trimmed query, so "  photo " finds
                // "Photo1.jpg"; a new list is built on every keystroke.
                var filtered = _allMissingFiles.Where(f => f.Contains(query, StringComparison.OrdinalIgnoreCase)).ToList();
                LstMissingFiles.ItemsSource = filtered;
            }
        }

        private async void CleanButton_Click(object sender, RoutedEventArgs e)
        {
            // The count in the prompt is the full list, even when a filter is showing fewer rows.
            var result = MessageBox.Show(
                $"This will remove all {_allMissingFiles.Count:N0} missing records from the vault index.\n\n" +
                "Only index entries with no payload on NAS will be removed; actual NAS data is not touched.\n\n" +
                "Proceed with cleanup?",
                "Confirm Index Cleanup",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result != MessageBoxResult.Yes)
                return;

            // Both buttons are disabled while the prune runs so neither can start during cleanup.
            BtnClean.IsEnabled = false;
            BtnExport.IsEnabled = false;
            TxtStatus.Visibility = Visibility.Visible;
            TxtStatus.Text = "Cleaning up missing index entries...";

            try
            {
                int removed = await Task.Run(async () =>
                {
                    // The success message reports this returned count, which can differ from the
                    // number listed in the dialog.
                    return await _vault.PruneMissingEntriesAsync();
                });

                // The callback runs before the message box, so the caller can refresh while the
                // user reads the result.
                _onCleanCompleted?.Invoke();
                MessageBox.Show(
                    $"Successfully cleaned up {removed:N0} missing index records!\n\nYour vault index is now 100% healthy and in sync.",
                    "Cleanup Complete",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                // On failure the dialog stays open with the error shown and both buttons enabled
                // again for a retry.
                TxtStatus.Text = $"Error during cleanup: {ex.Message}";
                BtnClean.IsEnabled = true;
                BtnExport.IsEnabled = true;
            }
        }

        private void ExportButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new SaveFileDialog
            {
                FileName = "missing-vault-files-report.txt",
                Filter = "Text Files (*.txt)|*.txt|All Files (*.*)|*.*",
                Title = "Export Missing Files Report"
            };

            // ShowDialog returns a nullable bool; only an explicit true, not a cancel or null,
            // leads to writing.
            if (dialog.ShowDialog() == true)
            {
                try
                {
                    // Writes the full list one name per line, ignoring any search filter, and
                    // overwrites an existing file.
                    File.WriteAllLines(dialog.FileName, _allMissingFiles);
                    MessageBox.Show(
                        $"Exported {_allMissingFiles.Count:N0} filenames to:\n{dialog.FileName}",
                        "Export Successful",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Failed to export file: {ex.Message}", "Export Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
