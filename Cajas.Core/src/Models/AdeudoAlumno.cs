namespace Cajas.Core.Models;

/// <summary>
/// One row per student in a cycle, joined with their payment data when there is any.
/// </summary>
public class AdeudoAlumno
{
    // Datos del alumno (siempre poblados)
    public string Matricula { get; set; } = string.Empty;
    public string NombreCompleto { get; set; } = string.Empty;
    public string Especialidad { get; set; } = string.Empty;
    public string Semestre { get; set; } = string.Empty;
    public string Grupo { get; set; } = string.Empty;

    // Datos del pago (null si no se ha pagado o no existe recibo)
    public int? IdRecibo { get; set; }
    public string? Folio { get; set; }
    public string? FechaPago { get; set; }
    public decimal? MontoPagado { get; set; }
    public string? MateriasPagadas { get; set; }

    // Estatus del alumno en este ciclo: Pendiente, Parcial, Pagado
    public string Estatus { get; set; } = "Pendiente";

    // Propiedades calculadas para display y binding frontend
    public bool EsPagado => Estatus == "Pagado";
    /// <summary>
    /// "C2" formats with the current culture's currency symbol; no payment shows a dash.
    /// </summary>
    public string MontoTexto => MontoPagado.HasValue
        ? MontoPagado.Value.ToString("C2")
        : "—";
}
