namespace Cajas.Core.Models;

/// <summary>
/// Audit log entry; DatosAdicionales holds optional extra text.
/// </summary>
public class Bitacora
{
    public int IdBitacora { get; set; }
    public string FechaHora { get; set; } = string.Empty;
    public int IdUsuario { get; set; }
    public string TipoEvento { get; set; } = string.Empty;
    public string Descripcion { get; set; } = string.Empty;
    public string? DatosAdicionales { get; set; }
    // Propiedad de navegación para display (no mapeada a columna)
    public string? UsuarioNombre { get; set; }
}
