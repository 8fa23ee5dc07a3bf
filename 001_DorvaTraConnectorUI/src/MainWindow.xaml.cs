/*
 * Hosts the left navigation and starts the configuration load once the window has loaded. The view
 * model arrives through the constructor and becomes the DataContext before InitializeComponent, so
 * the XAML bindings resolve against it from the first pass.
 */
using System;
using System.Windows;
using DorvaTra.Connector.UI.ViewModels;
using Wpf.Ui.Appearance;

namespace DorvaTra.Connector.UI
{
    public partial class MainWindow
    {
        public MainWindowViewModel ViewModel { get; }

        // Le constructeur reçoit MainWindowViewModel via l'injection de dépendances
        public MainWindow(MainWindowViewModel viewModel)
        {
            ViewModel = viewModel;

            DataContext = ViewModel;

            ApplicationThemeManager.Apply(
                Wpf.Ui.Appearance.ApplicationTheme.Light,
                Wpf.Ui.Controls.WindowBackdropType.Mica,
                updateAccent: true
            );

            InitializeComponent();
        }

        // =========================================================================
        // FONCTIONS INTERNES QUI ECOUTENT XAML
        // =========================================================================

        private async void MainWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            // The General page is shown before the configuration load is awaited, so the window
            // has content while the load runs.
            RootNavigationView.Navigate(typeof(Views.Pages.GeneralSettingsPage));

            // This is an async void handler, so any error is caught here and shown with its stack
            // trace instead of escaping the handler.
            try
            {
                if (ViewModel.LoadConfigurationCommand.CanExecute(null))
                    await ViewModel.LoadConfigurationCommand.ExecuteAsync(null);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Une erreur critique est survenue au démarrage :\n\n{ex.Message}\n\n{ex.StackTrace}",
                    "Erreur de chargement",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
    }
}
