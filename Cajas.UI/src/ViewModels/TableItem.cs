/*
 * Holds one table's display details, record count, and whether it may be cleared (with a reason
 * when not); only IsSelected raises change notifications for bindings.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Cajas.UI.ViewModels;

public partial class TableItem : ObservableObject
{
    public string TableName { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public string Category { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public int RecordCount { get; set; }
    public bool CanClear { get; set; }
    public string BlockedReason { get; set; } = string.Empty;

    [ObservableProperty]
    private bool isSelected;
}
