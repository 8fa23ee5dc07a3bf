/*
 * Observable table entry whose name and selection flag raise change notifications when set.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace DorvaTra.Connector.UI.Models;

public partial class SyncTableItem : ObservableObject
{
    [ObservableProperty]
    private string _name;
    [ObservableProperty]
    private bool _isSelected;

}
