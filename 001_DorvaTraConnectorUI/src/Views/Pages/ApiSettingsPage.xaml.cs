/*
 * Hosts the API settings form; its fields bind to the DataContext it inherits.
 */
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;

namespace DorvaTra.Connector.UI.Views.Pages
{
    public partial class ApiSettingsPage : UserControl
    {
        public ApiSettingsPage()
        {
            InitializeComponent();
        }

        private void TxtApiPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
        }
    }
}
