using System.Windows;
using Wpf.Ui.Controls;

namespace DorvaTra.Connector.UI
{
    public partial class UnsavedChangesDialog : FluentWindow
    {
        /// <summary>
        /// Modal confirmation window: the caller reads DialogResult, where true means save and
        /// false means cancel; closing the window without either button leaves it null.
        /// </summary>
        public UnsavedChangesDialog()
        {
            InitializeComponent();
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
