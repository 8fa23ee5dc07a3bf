using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DorvaTra.Connector.UI.ViewModels;

namespace DorvaTra.Connector.UI.Views.Pages;

public partial class ForceSyncPage : UserControl
{

    /// <summary>
    /// The DataContext is taken when the page loads, not in the constructor, and is left unchanged
    /// if the main window has no MainWindowViewModel.
    /// </summary>
    private void ForceSyncPage_Loaded(object sender, RoutedEventArgs e)
    {
        var mainVm = Application.Current.MainWindow?.DataContext as MainWindowViewModel;
        if (mainVm != null)
        {
            // On partage le même ViewModel que la fenêtre principale.
            this.DataContext = mainVm;

            // Auto-sélection de la première société si aucune n'est sélectionnée.
            if (mainVm.SelectedCompany == null && mainVm.Companies.Any())
            {
                // Selects the first company only when none is selected and the list is not empty,
                // so an existing choice is kept.
                mainVm.SelectedCompany = mainVm.Companies.First();
            }
        }
    }
}
