namespace ObroBex.ViewModels;

/// <summary>
/// The screens of the main window. MainMenu comes first, so it is the default value that
/// MainWindowViewModel.CurrentDestination starts at.
/// </summary>
public enum NavigationDestination
{
    MainMenu,
    DomainQuickScan,
    AdvancedLookup,
    SubdomainLookup,
    ReverseDNSLookup,
    DomainProfileReport,
    EmailExplorer,
    MyDomains,
    MatchCompare,
    Combinator,
    LicenseActivation,
    SubscriptionDetails
}
