/*
 * Takes its DataContext from the application's main window at construction time, so that window
 * and its DataContext must already exist when the page is created.
 */
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;

namespace DorvaTra.Connector.UI.Views.Pages
{
    public partial class DatabaseSettingsPage : UserControl
    {
        public DatabaseSettingsPage()
        {
            InitializeComponent();
            // On récupère le ViewModel depuis la fenêtre MainWindow
            this.DataContext = ((FrameworkElement)Application.Current.MainWindow).DataContext;
        }
    }
}
