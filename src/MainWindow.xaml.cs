using System.Windows;
using ObroBex.ViewModels;

namespace ObroBex;

/// <summary>
/// The main window: shows MainWindowViewModel's current view under its window title.
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        DataContext = MainWindowViewModel.Instance;
    }
}
