using System.Windows;
using System.Windows.Controls;
using DorvaTra.Connector.UI.ViewModels;

namespace DorvaTra.Connector.UI.Views.Pages;

public partial class DatabaseSettingsPage : UserControl
{
    public DatabaseSettingsPage()
    {
        // The view model must already be the main window's DataContext.
        InitializeComponent();
        // DataContext toujours partagé via MainWindow.
        this.DataContext = Application.Current.MainWindow.DataContext;
    }
}
