/*
 * Holds one receipt line: the concept, a quantity of 1 by default, unit cost and subtotal, plus
 * the concept's key and description for display.
 */
namespace Cajas.Core.Models;

public class DetalleRecibo
{
    public int IdDetalle { get; set; }
    public int IdRecibo { get; set; }
    public int IdConcepto { get; set; }
    public int Cantidad { get; set; } = 1;
    public decimal CostoUnitario { get; set; }
    public decimal Subtotal { get; set; }
    public string? Notas { get; set; }

    // Propiedades de navegación para display (no mapeadas a columnas)
    public string? ConceptoClave { get; set; }
    public string? ConceptoDescripcion { get; set; }
}
