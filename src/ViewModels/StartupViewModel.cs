using System.Net.NetworkInformation;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using ObroBex.Services;

namespace ObroBex.ViewModels;

/// <summary>
/// ViewModel for startup license checking.
/// </summary>
public partial class StartupViewModel : ObservableObject
{
    private readonly LicenseManager _licenseManager;

    [ObservableProperty]
    private bool _isChecking = true;

    [ObservableProperty]
    private string _statusMessage = "Checking license...";

    [ObservableProperty]
    private bool _showNoInternet;

    [ObservableProperty]
    private bool _showError;

    [ObservableProperty]
    private string _errorTitle = "";

    [ObservableProperty]
    private string _errorMessage = "";

    [ObservableProperty]
    private bool _licenseValid;

    [ObservableProperty]
    private bool _hasLicenseFile;

    public StartupViewModel()
    {
        _licenseManager = LicenseManager.Instance;
    }

    /// <summary>
    /// Reset to initial checking state.
    /// </summary>
    public void Reset()
    {
        IsChecking = true;
        StatusMessage = "Connecting...";
        ShowNoInternet = false;
        ShowError = false;
        ErrorTitle = "";
        ErrorMessage = "";
        LicenseValid = false;
    }

    /// <summary>
    /// Check license on startup.
    /// </summary>
    public async Task CheckLicenseOnStartupAsync()
    {
        IsChecking = true;
        ShowNoInternet = false;
        ShowError = false;
        // Reset here so a retry never keeps an earlier success or error.
        LicenseValid = false;
        
        // Check local license first
        HasLicenseFile = _licenseManager.IsLicenseValidLocally();
        
        // If no valid local license, go to activation
        if (!HasLicenseFile)
        {
            // Ending with IsChecking false, LicenseValid false and no error flags set is the state
            // that sends the user to activation.
            IsChecking = false;
            return; // LicenseValid stays false
        }
        
        // Check internet connection first
        if (!NetworkInterface.GetIsNetworkAvailable())
        {
            IsChecking = false;
            // Unlike the network-failure path below, being offline does not fall back to the local
            // licence, so the user is held here even with a valid local file.
            ShowNoInternet = true;
            return;
        }
        
        StatusMessage = "Verifying license...";
        
        // Verify with server
        var result = await _licenseManager.VerifyAsync();
        
        // Cleared before branching so every outcome below ends with checking finished.
        IsChecking = false;
        
        if (result.Success)
        {
            LicenseValid = true;
            return;
        }
        
        // Server verification failed - check error category
        if (result.ErrorCategory == ErrorCategory.Network)
        {
            // Network error - fall back to the local license check
            if (_licenseManager.IsLicenseValidLocally())
            {
                // A network failure is not a verdict on the licence, so a licence that still
                // passes locally admits the user.
                LicenseValid = true;
                return;
            }
            
            // No valid local license - show connection error
            ShowNoInternet = true;
        }
        else
        {
            // Definitive server response - show error and block access
            ShowError = true;
            ErrorTitle = GetErrorTitle(result.ErrorCategory);
            ErrorMessage = result.Message;
        }
    }
    
    /// <summary>
    /// Get title for error category.
    /// </summary>
    private static string GetErrorTitle(ErrorCategory? category)
    {
        // A null or unlisted category gets the generic title.
        return category switch
        {
            ErrorCategory.Expired => "License Expired",
            ErrorCategory.Blocked => "Access Denied",
            ErrorCategory.InvalidKey => "Invalid License Key",
            ErrorCategory.NotAssigned => "License Not Assigned",
            ErrorCategory.LimitReached => "Activation Limit Reached",
            _ => "License Verification Failed"
        };
    }
}
