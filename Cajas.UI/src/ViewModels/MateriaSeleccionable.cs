using Cajas.Core.Models;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Cajas.UI.ViewModels;

/// <summary>
/// Subject with a check box; a change of IsSelected calls OnSelectionChanged.
/// </summary>
public partial class MateriaSeleccionable : ObservableObject
{
    public Materia Materia { get; init; } = new();

    public Action? OnSelectionChanged { get; init; }

    [ObservableProperty]
    private bool isSelected;

    partial void OnIsSelectedChanged(bool value) => OnSelectionChanged?.Invoke();
}
