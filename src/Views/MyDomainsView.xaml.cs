using System;
using System.Windows;
using System.Windows.Controls;
using ObroBex.ViewModels;

namespace ObroBex.Views
{
    /// <summary>
    /// Interaction logic for MyDomainsView.xaml
    /// </summary>
    public partial class MyDomainsView : UserControl
    {
        /// <summary>
        /// DataContext must already be a MyDomainsViewModel when any handler runs. Otherwise the cast or the
        /// member access throws.
        /// </summary>
        private MyDomainsViewModel ViewModel => (MyDomainsViewModel)DataContext;

        public MyDomainsView()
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

        /// <summary>
        /// Leaving the box runs the validate-and-normalize command on the typed list.
        /// </summary>
        private void DomainTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            ViewModel.ValidateAndNormalizeDomainsCommand.Execute(null);
        }

        private void StopButton_Click(object sender, RoutedEventArgs e)
        {
            // Confirmation is asked only while a job runs. Otherwise Stop does nothing.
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
            // The overlay is hidden before ForceGoBack, so it is not left showing on this view.
            BackWarningDialog.Visibility = Visibility.Collapsed;
            ViewModel.ForceGoBack();
        }

        /// <summary>
        /// The dialog is configured each time it opens, since WasStopped differs between runs.
        /// </summary>
        private void CompletionOverlay_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (CompletionOverlay.IsVisible)
                CompletionDialog.Configure(ProcessType.MyDomains, ViewModel.WasStopped);
        }

        private void CompletionDialog_DialogClosed(object? sender, EventArgs e)
        {
            ViewModel.DismissCompletionDialogCommand.Execute(null);
        }
    }
}
