/*
 * Hosts the general options page and takes its DataContext from the main window at construction. A
 * test button throws an exception on click.
 */
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;

namespace DorvaTra.Connector.UI.Views.Pages
{
    public partial class GeneralSettingsPage : UserControl
    {
        public GeneralSettingsPage()
        {
            InitializeComponent();
            // On récupère le ViewModel depuis la fenêtre MainWindow
            this.DataContext = Application.Current.MainWindow.DataContext;
        }
        
        private void BtnTestSentry_Click(object sender, RoutedEventArgs e)
        {
            // Nothing here catches this exception, so it propagates out of the click handler on
            // the UI thread.
            throw new System.Exception("Crash Test : Sentry Connecteur (Licence 1000)");
        }
    }
}
