using Cajas.Core.Models;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Cajas.UI.ViewModels;

/// <summary>
/// Charge line in the Cobro screen; subjects, when present, are stored joined by "\n" in the
/// receipt's notes.
/// </summary>
public partial class DetalleCobro : ObservableObject
{
    public int IdConcepto { get; init; }
    public string ConceptoDescripcion { get; init; } = string.Empty;
    public decimal CostoUnitario { get; init; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Subtotal))]
    private int cantidad;

    public List<Materia> MateriasSeleccionadas { get; init; } = new();

    public bool TieneMaterias => MateriasSeleccionadas.Count > 0;

    public string NombreMateriasParaBD => string.Join("\n", MateriasSeleccionadas.Select(m => m.Nombre));

    public decimal Subtotal => Cantidad * CostoUnitario;
}
