using System.Windows;
using ObroBex.Services;
using ObroBex.ViewModels;

namespace ObroBex;

/// <summary>
/// Checks the licence at start: a valid one opens the main menu; no licence opens activation; no
/// internet offers a retry; a server's refusal shows its error before activation.
/// </summary>
public partial class StartupWindow : Window
{
    private readonly StartupViewModel _viewModel = new();

    public StartupWindow()
    {
        InitializeComponent();
        DataContext = _viewModel;
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        await CheckAsync();
    }

    private async void RetryButton_Click(object sender, RoutedEventArgs e)
    {
        _viewModel.Reset();
        await CheckAsync();
    }

    private void ContinueButton_Click(object sender, RoutedEventArgs e)
    {
        OpenMainWindow(NavigationDestination.LicenseActivation);
    }

    private async Task CheckAsync()
    {
        await _viewModel.CheckLicenseOnStartupAsync();

        if (_viewModel.LicenseValid)
            OpenMainWindow(NavigationDestination.MainMenu);
        else if (!_viewModel.ShowNoInternet && !_viewModel.ShowError)
            OpenMainWindow(NavigationDestination.LicenseActivation);
    }

    /// <summary>
    /// The licence manager takes the start's verdict, so an activation screen offers a way back
    /// only when the start admitted the user.
    /// </summary>
    private void OpenMainWindow(NavigationDestination destination)
    {
        LicenseManager.Instance.IsLicenseValid = _viewModel.LicenseValid;
        var mainWindow = new MainWindow();
        Application.Current.MainWindow = mainWindow;
        if (destination == NavigationDestination.MainMenu)
            MainWindowViewModel.Instance.NavigateToMainMenu();
        else
            MainWindowViewModel.Instance.NavigateTo(destination);
        mainWindow.Show();
        Close();
    }
}
