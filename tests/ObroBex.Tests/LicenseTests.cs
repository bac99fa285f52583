/*
 * Covers the licence flow with no licence file saved and no licence server reachable: the startup
 * check, the field checks in activation, activation that reaches the network step, and
 * deactivation. Activation goes through the shared LicenseManager.Instance rather than a new
 * manager.
 */
using ObroBex.Services;
using ObroBex.ViewModels;

namespace ObroBex.Tests;

/// <summary>
/// The licence jobs as they run here: no licence file exists, and the licence server can't be
/// reached.
/// </summary>
public class LicenseTests
{
    [Fact]
    public async Task StartWithoutLicenseEndsInActivationState()
    {
        var startup = new StartupViewModel();

        // Once this await returns, IsChecking should be false and every flag should be off, which
        // leaves the view in its activation state; the no-internet flag stays off even though the
        // server can't be reached.
        await startup.CheckLicenseOnStartupAsync();

        Assert.False(startup.IsChecking);
        Assert.False(startup.HasLicenseFile);
        Assert.False(startup.LicenseValid);
        Assert.False(startup.ShowNoInternet);
        Assert.False(startup.ShowError);
    }

    [Fact]
    public async Task ActivationRejectsEachMissingOrInvalidField()
    {
        var manager = LicenseManager.Instance;

        // Each call breaks exactly one field and keeps the other two valid, so each message ties
        // to one field's check.
        var noName = await manager.ActivateAsync("  ", "user@example.com", "KEY-1");
        var badEmail = await manager.ActivateAsync("Jane Doe", "user@example", "KEY-1");
        var noKey = await manager.ActivateAsync("Jane Doe", "user@example.com", " ");

        Assert.Equal("Please enter your name.", noName.Message);
        Assert.Equal("Please enter a valid email address.", badEmail.Message);
        Assert.Equal("Please enter a license key.", noKey.Message);
        Assert.All(new[] { noName, badEmail, noKey }, r => Assert.False(r.Success));
    }

    [Fact]
    public async Task ActivationWithGoodInputReportsNetworkWhenServerIsUnreachable()
    {
        // These fields pass every check, including the mixed-case email, so the call gets past
        // validation and fails only at the server.
        var result = await LicenseManager.Instance.ActivateAsync("Jane Doe", "Jane@Example.com", "abcd-efgh");

        Assert.False(result.Success);
        Assert.Equal(ErrorCategory.Network, result.ErrorCategory);
        Assert.False(string.IsNullOrEmpty(result.TroubleshootingInfo));
        // A failed activation must not leave a licence that passes the local check.
        Assert.False(LicenseManager.Instance.IsLicenseValidLocally());
    }

    [Fact]
    public async Task DeactivationWithoutLicenseSaysThereIsNone()
    {
        var (success, message) = await new SubscriptionDetailsViewModel().DeactivateLicenseAsync();

        Assert.False(success);
        Assert.Equal("No license to deactivate.", message);
    }
}
