/*
 * Observable sync group whose selection flag cascades to every table it contains, so selecting a
 * group selects all its tables.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;

namespace DorvaTra.Connector.UI.Models;

public partial class SyncGroupItem : ObservableObject
{
    [ObservableProperty]
    private string _name;

    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // SetProperty returns false for an unchanged value, so the cascade runs only on a real
            // change; tables never push their state back up.
            if (SetProperty(ref _isSelected, value))
            {
                foreach (var table in Tables)
                {
                    table.IsSelected = value;
                }
            }
        }
    }

    [ObservableProperty]
    private ObservableCollection<SyncTableItem> _tables = new();
}
