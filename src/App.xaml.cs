using System.Windows;
using ObroBex.Services;

namespace ObroBex;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : System.Windows.Application
{
	protected override void OnStartup(StartupEventArgs e)
	{
		base.OnStartup(e);

		// Initialize theme manager on startup
		_ = ThemeManager.Instance;

		// Initialize license manager on startup
		_ = LicenseManager.Instance;

		// Show the startup window
		var startupWindow = new StartupWindow();
		// App.xaml sets no StartupUri, so the start-up window must be opened here.
		startupWindow.Show();
	}

	protected override void OnExit(ExitEventArgs e)
	{
		// Clean up license manager
		LicenseManager.Instance.Dispose();
		
		// The licence check is released before base.OnExit raises the Exit event.
		base.OnExit(e);
	}
}
