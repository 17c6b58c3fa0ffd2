/*
 * Holds one payment receipt: folio, student, cashier, time, total, a status that starts as Pagado,
 * audit fields and an integer Activo flag starting at 1.
 */
namespace Cajas.Core.Models;

public class Recibo
{
    public int IdRecibo { get; set; }
    public string Folio { get; set; } = string.Empty;
    public int IdAlumno { get; set; }
    public int IdUsuario_Cajero { get; set; }
    public string FechaHora { get; set; } = string.Empty;
    public decimal Total { get; set; }
    public string Estatus { get; set; } = "Pagado";
    public int UsuarioCreacionId { get; set; }
    public string FechaCreacion { get; set; } = string.Empty;
    public string? FechaModificacion { get; set; }
    public int? UsuarioModificacionId { get; set; }
    public int Activo { get; set; } = 1;

    // Propiedades de navegación para display (no mapeadas a columnas)
    public string? AlumnoMatricula { get; set; }
    public string? AlumnoNombre { get; set; }
    public string? CajeroNombre { get; set; }
    /// <summary>
    /// Receipt lines; starts as an empty list, not null, so lines can be added without a check.
    /// </summary>
    public List<DetalleRecibo> Detalles { get; set; } = new();
}
