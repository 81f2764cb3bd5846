using System.ComponentModel;
using Dallavio.Core.Maintenance;

namespace Dallavio.App.ViewModels;

/// <summary>
/// IsSelected raises change notification, so Select all and Deselect all update the checkboxes.
/// </summary>
public sealed class MaintenanceRowViewModel(MaintenanceItem item) : INotifyPropertyChanged
{
    private bool _isSelected;

    public MaintenanceItem Item { get; } = item;

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value) return;
            _isSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
