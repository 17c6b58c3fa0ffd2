namespace Cajas.Core.Models;

/// <summary>
/// Resultado de la validacion y/o ejecucion de una importacion masiva
/// desde el formato plantilla XLSX.
/// </summary>
public class ResultadoImportacion
{
    /// <summary>
    /// Exitoso decides which summary is shown; skipped rows appear only on success.
    /// </summary>
    public bool Exitoso { get; set; }
    public int FilasImportadas { get; set; }
    public int FilasOmitidas { get; set; }
    public List<string> Errores { get; set; } = new();
    public List<string> Advertencias { get; set; } = new();

    /// <summary>
    /// Example: 10 imported and 2 skipped gives "10 registros importados, 2 omitidos."
    /// </summary>
    public string Resumen => Exitoso
        ? $"Importación completada: {FilasImportadas} registros importados"
            + (FilasOmitidas > 0 ? $", {FilasOmitidas} omitidos." : ".")
        : $"Importación cancelada: {Errores.Count} error(es) encontrados.";
}
