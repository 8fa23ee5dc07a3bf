using System.Windows;
using Wpf.Ui.Controls;

namespace DorvaTra.Connector.UI
{
    public partial class UnsavedChangesDialog : FluentWindow
    {

    }
}
