/*
 * Observable, selectable sync module that names its tables as plain strings rather than observable
 * table items.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.Generic;

namespace DorvaTra.Connector.UI.Models;

public partial class SyncModuleItem : ObservableObject
{
    [ObservableProperty]
    private string _name;

    [ObservableProperty]
    private bool _isSelected;

    public List<string> Tables { get; set; } = new();
}
