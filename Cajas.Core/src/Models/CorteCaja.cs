/*
 * Records one cashier's cash cut: start time, opening float, calculated and declared amounts,
 * their difference, notes and a status that starts as Abierto.
 */
namespace Cajas.Core.Models;

public class CorteCaja
{
    public int IdCorte { get; set; }
    public int IdUsuario_Cajero { get; set; }
    public string FechaInicio { get; set; } = string.Empty;
    public string? FechaCorte { get; set; }
    public decimal? MontoCalculado { get; set; }
    public decimal? MontoDeclarado { get; set; }
    public decimal? Diferencia { get; set; }
    public decimal? FondoApertura { get; set; }
    public string? Observaciones { get; set; }
    public string Estatus { get; set; } = "Abierto";

    // Propiedades de navegación para display (no mapeadas a columnas)
    public string? CajeroNombre { get; set; }
}
