/*
 * Holds the main window's navigation state as one shared instance. NavigateTo, GoBack and
 * NavigateToMainMenu move between destinations and keep a back stack. Assigning a changed
 * CurrentDestination runs the generated change hook, which builds a fresh view for CurrentView.
 * Each of the three methods then sets CanGoBack and refreshes WindowTitle itself.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.Generic;
using System.Windows.Controls;
using ObroBex.Services;
using ObroBex.Views;

namespace ObroBex.ViewModels
{
    public partial class MainWindowViewModel : ObservableObject
    {
        /// <summary>
        /// Created on the first read of Instance and reused after that.
        /// </summary>
        private static MainWindowViewModel _instance;

        /// <summary>
        /// The generated setter calls OnCurrentDestinationChanged only when the new value differs
        /// from the old one.
        /// </summary>
        [ObservableProperty]
        private NavigationDestination _currentDestination;

        [ObservableProperty]
        private UserControl _currentView;

        [ObservableProperty]
        private bool _canGoBack;
        
        [ObservableProperty]
        private string _windowTitle = "DNS Explorer";

        public static MainWindowViewModel Instance
        {
            get
            {
                if (_instance is null)
                    _instance = new MainWindowViewModel();

                return _instance;
            }
        }

        /// <summary>
        /// Earlier destinations, most recent on top. For example, MainMenu to DomainQuickScan to
        /// AdvancedLookup leaves [MainMenu, DomainQuickScan]; GoBack then shows DomainQuickScan and
        /// leaves [MainMenu], so CanGoBack stays true.
        /// </summary>
        private readonly Stack<NavigationDestination> _navigationHistory = new();

        /// <summary>
        /// Private, so Instance is the only way to get an object.
        /// </summary>
        private MainWindowViewModel()
        {
        }

        public void NavigateTo(NavigationDestination destination)
        {
            // Asking for the current destination does nothing, so no duplicate entry is pushed and
            // the view is not rebuilt.
            if (CurrentDestination != destination)
            {
                // The old destination is captured before the assignment below replaces it and
                // rebuilds the view.
                _navigationHistory.Push(CurrentDestination);
                CurrentDestination = destination;
                // Right after a push this is always true.
                CanGoBack = _navigationHistory.Count > 0;
                UpdateWindowTitle();
            }
        }

        [RelayCommand]
        public void GoBack()
        {
            // With an empty history, GoBack leaves everything unchanged.
            if (_navigationHistory.Count > 0)
            {
                // The top of the stack is never equal to the current destination, because pushes
                // happen only on a change. The popped value therefore always triggers a view
                // rebuild.
                CurrentDestination = _navigationHistory.Pop();
                CanGoBack = _navigationHistory.Count > 0;
                UpdateWindowTitle();
            }
        }

        [RelayCommand]
        public void NavigateToMainMenu()
        {
            // Clearing the history makes the main menu a root with nothing to go back to.
            _navigationHistory.Clear();
            CurrentDestination = NavigationDestination.MainMenu;
            // The first call finds MainMenu already set, as the default value, so no change made
            // the view.
            CurrentView ??= CreateView(CurrentDestination);
            CanGoBack = false;
            UpdateWindowTitle();
        }

        /// <summary>
        /// Every real destination change replaces the whole view, so a page's state is lost when it
        /// is left.
        /// </summary>
        partial void OnCurrentDestinationChanged(NavigationDestination value)
        {
            CurrentView = CreateView(value);
        }

        /// <summary>
        /// Each visit gets a new view and view model. The activation screen can be left only while
        /// a licence is valid, so it can't be dismissed from an unlicensed start.
        /// </summary>
        private static UserControl CreateView(NavigationDestination destination)
        {
            // Any enum value not listed here throws ArgumentOutOfRangeException.
            return destination switch
            {
                NavigationDestination.MainMenu => new PlaceholderView("Main Menu", "Choose a tool."),
                NavigationDestination.DomainQuickScan => new DomainQuickScanView { DataContext = new DomainQuickScanViewModel() },
                NavigationDestination.AdvancedLookup => new AdvancedLookupView { DataContext = new AdvancedLookupViewModel() },
                NavigationDestination.SubdomainLookup => new SubdomainLookupView { DataContext = new SubdomainLookupViewModel() },
                NavigationDestination.ReverseDNSLookup => new ReverseDNSView { DataContext = new ReverseDNSViewModel() },
                NavigationDestination.DomainProfileReport => new DomainProfileReportView { DataContext = new DomainProfileReportViewModel() },
                NavigationDestination.EmailExplorer => new EmailExplorerView { DataContext = new EmailExplorerViewModel() },
                NavigationDestination.MyDomains => new MyDomainsView { DataContext = new MyDomainsViewModel() },
                NavigationDestination.MatchCompare => new MatchCompareMergeView { DataContext = new MatchCompareMergeViewModel() },
                NavigationDestination.Combinator => new ReportCombinatorView { DataContext = new ReportCombinatorViewModel() },
                NavigationDestination.LicenseActivation => new LicenseActivationView
                {
                    DataContext = new LicenseActivationViewModel(LicenseManager.Instance.IsLicenseValid)
                },
                NavigationDestination.SubscriptionDetails => new SubscriptionDetailsView(),
                _ => throw new ArgumentOutOfRangeException(nameof(destination))
            };
        }

        /// <summary>
        /// Called directly by the navigation methods rather than from the change hook. This keeps
        /// the title right even when NavigateToMainMenu causes no change. Unlisted destinations get
        /// the plain title.
        /// </summary>
        private void UpdateWindowTitle()
        {
            WindowTitle = CurrentDestination switch
            {
                NavigationDestination.MainMenu => "DNS Explorer",
                NavigationDestination.DomainQuickScan => "DNS Explorer - Domain QuickScan",
                NavigationDestination.AdvancedLookup => "DNS Explorer - Advanced Lookup",
                NavigationDestination.SubdomainLookup => "DNS Explorer - Subdomain Lookup",
                NavigationDestination.ReverseDNSLookup => "DNS Explorer - Reverse DNS Lookup",
                NavigationDestination.DomainProfileReport => "DNS Explorer - Domain Profile Report",
                NavigationDestination.EmailExplorer => "DNS Explorer - Email Explorer",
                NavigationDestination.MyDomains => "DNS Explorer - My Domains",
                NavigationDestination.MatchCompare => "DNS Explorer - Match/Compare/Merge",
                NavigationDestination.Combinator => "DNS Explorer - Report Combinator",
                NavigationDestination.LicenseActivation => "DNS Explorer - License Activation",
                NavigationDestination.SubscriptionDetails => "DNS Explorer - Settings",
                _ => "DNS Explorer"
            };
        }
    }
}
