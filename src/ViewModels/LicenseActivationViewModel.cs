/*
 * Backs the license activation form by holding the name, email, key, terms agreement and
 * connectivity as observable properties. From these it works out whether activation may start and
 * how status and errors are shown, then passes the trimmed inputs to the shared license manager.
 * Each generated change hook raises notifications for the computed properties that read that
 * field, so bindings to CanActivate, the status styling and the error texts refresh. A successful
 * activation shows a message, pauses, then asks the main window view model to navigate. A failure
 * keeps the returned message and error category, and the category selects a title and
 * troubleshooting text.
 */
using System;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using ObroBex.Services;

namespace ObroBex.ViewModels
{
    /// <summary>
    /// ViewModel for License Activation screens (Login and Expired)
    /// </summary>
    public partial class LicenseActivationViewModel : ObservableObject
    {
        /// <summary>
        /// Taken from the shared instance, so the saved license and activation go through the same
        /// object used elsewhere.
        /// </summary>
        private readonly LicenseManager _licenseManager;

        // MARK: - Observable Properties

        [ObservableProperty]
        private string _name = "";

        /// <summary>
        /// Only counts toward CanActivate when it passes IsValidEmail.
        /// </summary>
        [ObservableProperty]
        private string _email = "";

        [ObservableProperty]
        private string _licenseKey = "";

        [ObservableProperty]
        private bool _agreeToTerms;

        [ObservableProperty]
        private string _statusMessage = "";

        [ObservableProperty]
        private bool _isProcessing;

        [ObservableProperty]
        private bool _isConnected;

        [ObservableProperty]
        private bool _allowDismiss;

        /// <summary>
        /// Null means no error to explain; it is cleared when an activation starts and on success,
        /// and set from a failed result.
        /// </summary>
        [ObservableProperty]
        private ErrorCategory? _currentErrorCategory;

        public LicenseActivationViewModel(bool allowDismiss = true)
        {
            _licenseManager = LicenseManager.Instance;
            // The backing field is written directly, so no change notification is raised; this is
            // fine here because nothing can be bound yet inside the constructor.
            _allowDismiss = allowDismiss;

            // Check network connectivity
            CheckConnection();

            // Load saved license key if available
            LoadSavedLicenseKey();

            // Monitor network status
            NetworkChange.NetworkAvailabilityChanged += (_, e) =>
            {
                // The availability event can arrive off the UI thread, so the update is marshalled
                // through the dispatcher. If no application or dispatcher exists, the update is
                // silently skipped.
                Application.Current?.Dispatcher?.Invoke(() =>
                {
                    IsConnected = e.IsAvailable;
                });
            };
        }

        // MARK: - Computed Properties

        /// <summary>
        /// Whether status message should be shown
        /// </summary>
        public bool HasStatusMessage => !string.IsNullOrEmpty(StatusMessage);

        /// <summary>
        /// Whether to show "Get Help" button (for errors)
        /// </summary>
        public bool ShowGetHelpButton => HasStatusMessage && !StatusMessage.Contains("successful");

        /// <summary>
        /// Whether to show internet warning
        /// </summary>
        public bool ShowNoInternetWarning => !IsConnected;

        /// <summary>
        /// Inverse of IsProcessing
        /// </summary>
        public bool IsNotProcessing => !IsProcessing;

        /// <summary>
        /// Whether form is valid for activation
        /// </summary>
        public bool CanActivate =>
            !string.IsNullOrWhiteSpace(Name) &&
            IsValidEmail(Email) &&
            !string.IsNullOrWhiteSpace(LicenseKey) &&
            AgreeToTerms &&
            !IsProcessing &&
            IsConnected;

        /// <summary>
        /// Status message font size (18 for success, 14 for error)
        /// </summary>
        public double StatusFontSize => StatusMessage.Contains("successful") ? 18 : 14;

        /// <summary>
        /// Status message color
        /// </summary>
        public Brush StatusColor
        {
            get
            {
                // This uses the same case-sensitive "successful" substring test as
                // ShowGetHelpButton and StatusFontSize, so colour, size and the help button agree;
                // a new brush is created on every read.
                if (StatusMessage.Contains("successful"))
                {
                    return new SolidColorBrush((Color)ColorConverter.ConvertFromString("#34C759")); // Green
                }
                else
                {
                    return new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF3B30")); // Red
                }
            }
        }

        public string ErrorCategoryTitle
        {
            get
            {
                // A null category, or one not listed, falls through to the generic title.
                return CurrentErrorCategory switch
                {
                    ErrorCategory.Network => "Network Connection Issue",
                    ErrorCategory.Expired => "License Expired",
                    ErrorCategory.Blocked => "Access Denied",
                    ErrorCategory.InvalidKey => "Invalid License Key",
                    ErrorCategory.NotAssigned => "License Not Assigned",
                    ErrorCategory.LimitReached => "Activation Limit Reached",
                    _ => "Activation Error"
                };
            }
        }

        public string TroubleshootingSteps
        {
            get
            {
                // Steps are joined with CRLF so each appears on its own line; null again selects
                // the generic list.
                return CurrentErrorCategory switch
                {
                    ErrorCategory.Network =>
                        "1. Check your internet connection\r\n" +
                        "2. Verify you're not behind a firewall\r\n" +
                        "3. Try disabling VPN if active\r\n" +
                        "4. Check system proxy settings\r\n" +
                        "5. Verify DNS servers are working",

                    ErrorCategory.Expired =>
                        "1. Check your expiration date\r\n" +
                        "2. Renew your license at zenvemex.com\r\n" +
                        "3. Update your license key if renewed\r\n" +
                        "4. Contact support for assistance",

                    ErrorCategory.Blocked =>
                        "1. License may be blocked due to suspicious activity\r\n" +
                        "2. Verify your IP address hasn't changed\r\n" +
                        "3. Check if using a VPN or proxy\r\n" +
                        "4. Contact support to remove block",

                    ErrorCategory.InvalidKey =>
                        "1. Double-check your license key\r\n" +
                        "2. Ensure no extra spaces or characters\r\n" +
                        "3. Copy key directly from purchase email\r\n" +
                        "4. Contact support if issue persists",

                    ErrorCategory.NotAssigned =>
                        "1. Enter the exact email used during purchase\r\n" +
                        "2. Verify the license key matches your account\r\n" +
                        "3. License may not be activated yet\r\n" +
                        "4. Contact support to verify assignment",

                    ErrorCategory.LimitReached =>
                        "1. This license key has reached its activation limit\r\n" +
                        "2. Deactivate a device you no longer use\r\n" +
                        "3. Contact support to increase your limit\r\n" +
                        "4. Purchase an additional license at zenvemex.com",

                    _ =>
                        "1. Try the activation again\r\n" +
                        "2. Check all fields are correct\r\n" +
                        "3. Ensure internet connection is stable\r\n" +
                        "4. Contact support with error details"
                };
            }
        }

        // MARK: - Public Methods

        /// <summary>
        /// Check network connectivity
        /// </summary>
        public void CheckConnection()
        {
            // Takes a one-time snapshot; after construction, the NetworkAvailabilityChanged
            // handler keeps the value current.
            IsConnected = NetworkInterface.GetIsNetworkAvailable();
        }

        /// <summary>
        /// Load saved license key from manager
        /// </summary>
        private void LoadSavedLicenseKey()
        {
            var info = _licenseManager.CurrentLicense;
            // The key is filled only when a non-empty saved key exists, so a fresh install keeps a
            // blank field; the name and email are not restored.
            if (info != null && !string.IsNullOrEmpty(info.LicenseKey))
            {
                LicenseKey = info.LicenseKey;
            }
        }

        /// <summary>
        /// Activate license with provided credentials
        /// </summary>
        public async Task ActivateAsync()
        {
            // Repeats the button's condition, so a call made while IsProcessing is true, offline,
            // or with invalid fields does nothing.
            if (!CanActivate)
                return;

            IsProcessing = true;
            // Clearing the old message hides a previous error while the new request runs, and also
            // refreshes the help button and colour through OnStatusMessageChanged.
            StatusMessage = "";
            CurrentErrorCategory = null;

            // The finally block resets IsProcessing even if the manager throws; such an exception
            // still propagates to the caller.
            try
            {
                // Inputs are trimmed only here. CanActivate already rejects whitespace-only
                // values, so every trimmed argument is non-empty.
                var result = await _licenseManager.ActivateAsync(
                    Name.Trim(),
                    Email.Trim(),
                    LicenseKey.Trim()
                );

                if (result.Success)
                {
                    StatusMessage = "Activation successful!";
                    CurrentErrorCategory = null;

                    // IsProcessing stays true during this pause, so the form remains disabled
                    // while the green success message is visible for about 1.1 seconds before
                    // navigation.
                    await Task.Delay(TimeSpan.FromMilliseconds(1100));

                    // Navigate to main menu
                    Application.Current?.Dispatcher?.Invoke(() =>
                    {
                        MainWindowViewModel.Instance.NavigateToMainMenu();
                    });
                }
                else
                {
                    // The manager's message is shown as-is, and the category drives
                    // ErrorCategoryTitle and TroubleshootingSteps through
                    // OnCurrentErrorCategoryChanged.
                    StatusMessage = result.Message;
                    CurrentErrorCategory = result.ErrorCategory;
                }
            }
            finally
            {
                IsProcessing = false;
            }
        }

        // MARK: - Private Methods

        private static bool IsValidEmail(string email)
        {
            if (string.IsNullOrWhiteSpace(email))
                return false;

            // Simple email validation
            return System.Text.RegularExpressions.Regex.IsMatch(
                email.Trim(),
                @"^[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,64}$"
            );
        }

        // MARK: - Property Change Notifications

        partial void OnNameChanged(string value) => OnPropertyChanged(nameof(CanActivate));

        /// <summary>
        /// Title and steps are read-only projections of the category, so both must be re-announced
        /// whenever it changes.
        /// </summary>
        partial void OnCurrentErrorCategoryChanged(ErrorCategory? value)
        {
            OnPropertyChanged(nameof(ErrorCategoryTitle));
            OnPropertyChanged(nameof(TroubleshootingSteps));
        }

        /// <summary>
        /// Each input hook re-raises CanActivate, because it is computed and has no backing field
        /// to notify on its own.
        /// </summary>
        partial void OnEmailChanged(string value) => OnPropertyChanged(nameof(CanActivate));

        partial void OnLicenseKeyChanged(string value) => OnPropertyChanged(nameof(CanActivate));

        partial void OnAgreeToTermsChanged(bool value) => OnPropertyChanged(nameof(CanActivate));

        partial void OnStatusMessageChanged(string value)
        {
            OnPropertyChanged(nameof(HasStatusMessage));
            OnPropertyChanged(nameof(ShowGetHelpButton));
            OnPropertyChanged(nameof(StatusFontSize));
            OnPropertyChanged(nameof(StatusColor));
        }

        /// <summary>
        /// Processing gates both the inverse flag and CanActivate, so the activate button disables
        /// and re-enables around each request.
        /// </summary>
        partial void OnIsProcessingChanged(bool value)
        {
            OnPropertyChanged(nameof(IsNotProcessing));
            OnPropertyChanged(nameof(CanActivate));
        }

        /// <summary>
        /// Losing connectivity both shows the warning and blocks activation; regaining it reverses
        /// both.
        /// </summary>
        partial void OnIsConnectedChanged(bool value)
        {
            OnPropertyChanged(nameof(ShowNoInternetWarning));
            OnPropertyChanged(nameof(CanActivate));
        }
    }
}
