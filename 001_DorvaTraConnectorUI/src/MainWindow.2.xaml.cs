using System;
using System.Windows;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;
using DorvaTra.Connector.UI.Views.Pages;
using DorvaTra.Connector.UI.ViewModels;

namespace DorvaTra.Connector.UI;

public partial class MainWindow : FluentWindow
{
    public MainWindowViewModel ViewModel { get; }


    public MainWindow(MainWindowViewModel viewModel)
    {
        ViewModel = viewModel;
        // Set before any page is created, because each page copies
        // Application.Current.MainWindow.DataContext in its constructor or Loaded handler.
        DataContext = ViewModel;


        // Applied before InitializeComponent so the controls are built with the light theme and
        // Mica backdrop.
        ApplicationThemeManager.Apply(ApplicationTheme.Light, WindowBackdropType.Mica);

        InitializeComponent();
    }

    private async void MainWindow_OnLoaded(object sender, RoutedEventArgs e)
    {
        // The first page is shown before the configuration is loaded, so it appears at once and
        // then reflects values as the view model fills them in.
        RootNavigationView.Navigate(typeof(GeneralSettingsPage));
        try
        {
            // On ne charge la config que si le VM dit qu'on peut
            if (ViewModel.LoadConfigurationCommand.CanExecute(null))
            {
                await ViewModel.LoadConfigurationCommand.ExecuteAsync(null);
            }
        }
        catch (Exception ex)
        {
            // This handler is async void, so an exception not caught here would not return to any
            // caller; it is shown to the user with its stack trace instead.
            System.Windows.MessageBox.Show($"Une erreur critique est survenue au démarrage :\n\n{ex.Message}\n\n{ex.StackTrace}",
                "Erreur de chargement", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }
}
