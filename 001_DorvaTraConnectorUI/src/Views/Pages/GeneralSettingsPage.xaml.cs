using System.Windows;
using System.Windows.Controls;
using DorvaTra.Connector.UI.ViewModels;
using Wpf.Ui.Controls;

namespace DorvaTra.Connector.UI.Views.Pages;

public partial class GeneralSettingsPage : UserControl
{
    public GeneralSettingsPage()
    {
        InitializeComponent();
        // Shares the main window's view model, which must already be set.
        this.DataContext = Application.Current.MainWindow.DataContext;
    }
}
