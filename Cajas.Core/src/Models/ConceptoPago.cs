/*
 * Describes one payment concept with its base cost and the subjects tied to it.
 */
namespace Cajas.Core.Models;

public class ConceptoPago
{
    public int IdConcepto { get; set; }
    public string Clave { get; set; } = string.Empty;
    public string Descripcion { get; set; } = string.Empty;
    public decimal CostoBase { get; set; }
    public int AplicaIVA { get; set; }
    public bool RequiereMaterias { get; set; }
    public List<Materia> Materias { get; set; } = new();
    /// <summary>
    /// Lists subject names separated by commas, or a dash when the list is empty.
    /// </summary>
    public string MateriasResumen => Materias.Count > 0
        ? string.Join(", ", Materias.Select(m => m.Nombre))
        : "—";
}
