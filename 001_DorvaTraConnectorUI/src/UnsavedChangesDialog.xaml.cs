/*
 * A two-button modal: Save sets DialogResult to true and Close sets it to false, and the caller
 * acts on that value.
 */
using System.Windows;
using Wpf.Ui.Controls;

namespace DorvaTra.Connector.UI
{
    public partial class UnsavedChangesDialog : FluentWindow
    {
        public UnsavedChangesDialog()
        {
            InitializeComponent();
        }

        private void SaveButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.DialogResult = true;
        }

        private void CancelButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.DialogResult = false;
        }
    }
}
