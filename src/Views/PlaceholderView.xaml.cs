/*
 * Shows a placeholder screen with a given title and description, and uses the title to choose
 * between two layouts. The exact title "Main Menu" hides the Back button and shows a panel of
 * navigation test buttons; any other title does the reverse. Back calls GoBack on the shared
 * MainWindowViewModel instance. Each navigation button's Tag is parsed as a NavigationDestination
 * and passed to NavigateTo.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ObroBex.ViewModels;

namespace ObroBex.Views
{
    public partial class PlaceholderView : UserControl
    {
        private readonly bool _isMainMenu;
        
        public PlaceholderView(string title, string description)
        {
            InitializeComponent();
            
            TitleText.Text = title;
            DescriptionText.Text = description;
            
            // The comparison is exact and case-sensitive, so a title of "main menu" gets the Back
            // button and no navigation panel.
            _isMainMenu = title == "Main Menu";
            
            if (_isMainMenu)
            {
                BackButton.Visibility = Visibility.Collapsed;
                NavigationTestPanel.Visibility = Visibility.Visible;
            }
            else
            {
                BackButton.Visibility = Visibility.Visible;
                NavigationTestPanel.Visibility = Visibility.Collapsed;
            }
        }
        
        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            MainWindowViewModel.Instance.GoBack();
        }
        
        private void NavButton_Click(object sender, RoutedEventArgs e)
        {
            // A click from a button with no string Tag, or with text that does not parse as a
            // NavigationDestination, does nothing.
            if (sender is Button button && button.Tag is string tag)
            {
                if (Enum.TryParse<NavigationDestination>(tag, out var destination))
                {
                    MainWindowViewModel.Instance.NavigateTo(destination);
                }
            }
        }
    }
}
