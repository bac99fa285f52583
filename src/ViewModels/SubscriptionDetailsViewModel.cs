using CommunityToolkit.Mvvm.ComponentModel;
using ObroBex.Services;

namespace ObroBex.ViewModels;

/// <summary>
/// ViewModel for the settings screen (SubscriptionDetailsView).
/// </summary>
public partial class SubscriptionDetailsViewModel : ObservableObject
{
    /// <summary>
    /// Deactivates the licence on this computer; the message explains a failure.
    /// </summary>
    public async Task<(bool success, string message)> DeactivateLicenseAsync()
    {
        var result = await LicenseManager.Instance.DeactivateAsync();
        return (result.Success, result.Message);
    }
}
