using System.Windows;
using System.Windows.Controls;
using ObroBex.ViewModels;

namespace ObroBex.Views
{
    /// <summary>
    /// Interaction logic for ReportCombinatorView.xaml
    /// </summary>
    public partial class ReportCombinatorView : UserControl
    {
        /// <summary>
        /// DataContext must already be a ReportCombinatorViewModel when any handler runs. Otherwise
        /// the cast or the member access throws.
        /// </summary>
        private ReportCombinatorViewModel ViewModel => (ReportCombinatorViewModel)DataContext;
        
        public ReportCombinatorView()
        {
            InitializeComponent();
        }
        
        /// <summary>
        /// While a job runs, Back only raises the warning overlay. Leaving then happens only
        /// through StopAndGoBackButton_Click.
        /// </summary>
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

        private void InfoButton_Click(object sender, RoutedEventArgs e)
        {
            InstructionsDialog.Visibility = Visibility.Visible;
        }

        private void CloseInstructionsButton_Click(object sender, RoutedEventArgs e)
        {
            InstructionsDialog.Visibility = Visibility.Collapsed;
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
    }
}
