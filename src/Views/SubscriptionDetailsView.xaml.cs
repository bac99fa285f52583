/*
 * Code-behind for a WPF user control that shows subscription details and routes its buttons to
 * navigation, theme changes, browser links and license deactivation. Navigation goes through the
 * shared MainWindowViewModel instance. Theme choices go to ThemeManager. Deactivation runs through
 * the view's own view model. Confirmation, success and error messages are in-view dialogs, shown
 * and hidden by switching their Visibility.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using ObroBex.Services;
using ObroBex.ViewModels;

namespace ObroBex.Views
{
    /// <summary>
    /// Interaction logic for SubscriptionDetailsView.xaml
    /// </summary>
    public partial class SubscriptionDetailsView : UserControl
    {
        /// <summary>
        /// Created once per view and used both as the binding source and for the deactivation call,
        /// so both work on the same instance.
        /// </summary>
        private readonly SubscriptionDetailsViewModel _viewModel;

        public SubscriptionDetailsView()
        {
            InitializeComponent();
            _viewModel = new SubscriptionDetailsViewModel();
            // Assigned after InitializeComponent so bindings declared in the XAML resolve against
            // this view model.
            DataContext = _viewModel;
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            MainWindowViewModel.Instance.GoBack();
        }

        private void ThemeRadio_Checked(object sender, RoutedEventArgs e)
        {
            if (sender is RadioButton radioButton)
            {
                // The mode is chosen by the sender's XAML name, so renaming a radio button
                // silently makes it select Auto. For example, "DarkThemeRadio" gives Dark and any
                // unlisted name gives Auto.
                var mode = radioButton.Name switch
                {
                    "LightThemeRadio" => AppearanceMode.Light,
                    "DarkThemeRadio" => AppearanceMode.Dark,
                    "AutoThemeRadio" => AppearanceMode.Auto,
                    _ => AppearanceMode.Auto
                };

                // The choice is applied through the ThemeManager instance rather than the view
                // model.
                ThemeManager.Instance.AppearanceMode = mode;
            }
        }

        private void UpdateLicense_Click(object sender, RoutedEventArgs e)
        {
            MainWindowViewModel.Instance.NavigateTo(NavigationDestination.LicenseActivation);
        }

        /// <summary>
        /// UseShellExecute is set so the operating system opens the web address in the default
        /// browser. On .NET Core and later it defaults to false, and Process.Start cannot launch a
        /// URL that way.
        /// </summary>
        private void CheckUpdates_Click(object sender, RoutedEventArgs e)
        {
            // Open update URL in browser
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://www.vendor.example/dns-explorer/updates/",
                UseShellExecute = true
            });
        }

        private void Instructions_Click(object sender, RoutedEventArgs e)
        {
            // Open instructions URL
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://www.vendor.example/instructions/dns-explorer/",
                UseShellExecute = true
            });
        }

        private void Support_Click(object sender, RoutedEventArgs e)
        {
            // Open support URL
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://www.vendor.example/support/",
                UseShellExecute = true
            });
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            MainWindowViewModel.Instance.GoBack();
        }

        private void RenewLicense_Click(object sender, RoutedEventArgs e)
        {
            // Open renewal URL
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://www.vendor.example/dns-explorer/",
                UseShellExecute = true
            });
        }

        private void DeactivateLicense_Click(object sender, RoutedEventArgs e)
        {
            // Deactivation needs a second step: this only reveals an overlay, and the actual call
            // happens in DeactivateConfirm_Click.
            DeactivateConfirmDialog.Visibility = Visibility.Visible;
        }

        private void DeactivateCancel_Click(object sender, RoutedEventArgs e)
        {
            DeactivateConfirmDialog.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// This is async void because it is an event handler. The confirm dialog is hidden before
        /// the await, so it cannot be clicked again while the call is running.
        /// </summary>
        private async void DeactivateConfirm_Click(object sender, RoutedEventArgs e)
        {
            DeactivateConfirmDialog.Visibility = Visibility.Collapsed;

            // The message is shown only on failure; on success the success dialog is shown
            // instead.
            var (success, message) = await _viewModel.DeactivateLicenseAsync();

            if (success)
            {
                DeactivateSuccessDialog.Visibility = Visibility.Visible;
            }
            else
            {
                DeactivateErrorMessage.Text = message;
                DeactivateErrorDialog.Visibility = Visibility.Visible;
            }
        }

        private void DeactivateSuccessOK_Click(object sender, RoutedEventArgs e)
        {
            DeactivateSuccessDialog.Visibility = Visibility.Collapsed;
            // Navigate back to license activation
            MainWindowViewModel.Instance.NavigateTo(NavigationDestination.LicenseActivation);
        }

        private void DeactivateErrorOK_Click(object sender, RoutedEventArgs e)
        {
            DeactivateErrorDialog.Visibility = Visibility.Collapsed;
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // This handles hyperlinks in the XAML by opening their absolute URI through the shell.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            // Marking the event handled keeps the hyperlink from also trying to navigate inside
            // the WPF control.
            e.Handled = true;
        }
    }
}
