/*
 * Code-behind for the license activation page. Back always navigates without any processing check,
 * Activate awaits the view model's ActivateAsync, and Get Help opens a support address.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using ObroBex.ViewModels;

namespace ObroBex.Views
{
    /// <summary>
    /// Interaction logic for LicenseActivationView.xaml
    /// </summary>
    public partial class LicenseActivationView : UserControl
    {
        private LicenseActivationViewModel ViewModel => (LicenseActivationViewModel)DataContext;

        public LicenseActivationView()
        {
            InitializeComponent();
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            MainWindowViewModel.Instance.GoBack();
        }

        private async void ActivateButton_Click(object sender, RoutedEventArgs e)
        {
            await ViewModel.ActivateAsync();
        }

        private void GetHelpButton_Click(object sender, RoutedEventArgs e)
        {
            // UseShellExecute lets the shell open the address with the default handler instead of
            // trying to run it as a program.
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://vendor.example/support/",
                UseShellExecute = true
            });
        }
    }
}
