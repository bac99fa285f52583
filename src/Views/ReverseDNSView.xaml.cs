/*
 * Code-behind for the reverse DNS screen that relays input, drag-and-drop and dialog choices to
 * the ReverseDNSViewModel in DataContext. When the IP text box loses focus, the view model's
 * validate-and-normalize command runs. A dropped file is accepted only in file-input mode with no
 * run in progress: OnDragOver shows the copy cursor only when the first file ends in .txt or .csv,
 * and OnFileDrop passes that first path to HandleFileDrop. Back and Stop raise warning or
 * confirmation overlays during a run. The completion overlay configures the shared completion
 * dialog each time it appears.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using ObroBex.ViewModels;

namespace ObroBex.Views
{
    /// <summary>
    /// Interaction logic for ReverseDNSView.xaml
    /// </summary>
    public partial class ReverseDNSView : UserControl
    {
        /// <summary>
        /// The cast runs on each access, so it throws if DataContext holds another type, and it
        /// yields null if DataContext is unset.
        /// </summary>
        private ReverseDNSViewModel ViewModel => (ReverseDNSViewModel)DataContext;
        
        public ReverseDNSView()
        {
            InitializeComponent();
        }
        
        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel.IsProcessing)
            {
                BackWarningDialog.Visibility = Visibility.Visible;
            }
            else
            {
                MainWindowViewModel.Instance.GoBack();
            }
        }
        
        private void IPTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // Runs on every focus loss, including when the text is unchanged.
            ViewModel.ValidateAndNormalizeIpsCommand.Execute(null);
        }
        
        private void OnFileDrop(object sender, DragEventArgs e)
        {
            // These are the same conditions OnDragOver checks, so a drop cannot start work while a
            // run is active.
            if (!ViewModel.UseFileInput || ViewModel.IsProcessing)
                return;
                
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[]? files = (string[]?)e.Data.GetData(DataFormats.FileDrop);
                if (files != null && files.Length > 0)
                {
                    // Only the first path is used, and any further dropped files are ignored; this
                    // handler does not check the extension itself.
                    ViewModel.HandleFileDrop(files[0]);
                }
            }
        }
        
        private void OnDragOver(object sender, DragEventArgs e)
        {
            bool isValid = false;
            
            if (e.Data.GetDataPresent(DataFormats.FileDrop) && ViewModel.UseFileInput && !ViewModel.IsProcessing)
            {
                string[]? files = (string[]?)e.Data.GetData(DataFormats.FileDrop);
                if (files != null && files.Length > 0)
                {
                    // The extension is lower-cased, so "Hosts.CSV" is accepted; a path with no
                    // extension gives an empty string and is rejected.
                    string extension = Path.GetExtension(files[0]).ToLowerInvariant();
                    isValid = extension == ".txt" || extension == ".csv";
                }
            }
            
            // None shows the no-drop cursor during the drag; Copy shows that a drop is allowed.
            e.Effects = isValid ? DragDropEffects.Copy : DragDropEffects.None;
            // Handled is set so that default drag handling further along the route does not
            // override the Effects chosen here.
            e.Handled = true;
        }

        private void StopButton_Click(object sender, RoutedEventArgs e)
        {
            // A click while idle does nothing, so no confirmation appears once a run has finished.
            if (ViewModel.IsProcessing)
            {
                StopConfirmationDialog.Visibility = Visibility.Visible;
            }
        }

        private void CancelStopButton_Click(object sender, RoutedEventArgs e)
        {
            StopConfirmationDialog.Visibility = Visibility.Collapsed;
        }

        private void ConfirmStopButton_Click(object sender, RoutedEventArgs e)
        {
            StopConfirmationDialog.Visibility = Visibility.Collapsed;
            ViewModel.StopProcessingCommand.Execute(null);
        }

        private void StayOnPageButton_Click(object sender, RoutedEventArgs e)
        {
            BackWarningDialog.Visibility = Visibility.Collapsed;
        }

        private void StopAndGoBackButton_Click(object sender, RoutedEventArgs e)
        {
            BackWarningDialog.Visibility = Visibility.Collapsed;
            ViewModel.ForceGoBack();
        }

        /// <summary>
        /// The dialog is configured each time it opens, since WasStopped differs between runs.
        /// </summary>
        private void CompletionOverlay_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // IsVisibleChanged also fires when the overlay hides; this check configures the dialog
            // only when the overlay becomes visible.
            if (CompletionOverlay.IsVisible)
                CompletionDialog.Configure(ProcessType.ReverseDNSLookup, ViewModel.WasStopped);
        }

        private void CompletionDialog_DialogClosed(object? sender, EventArgs e)
        {
            ViewModel.DismissCompletionDialogCommand.Execute(null);
        }
    }
}
