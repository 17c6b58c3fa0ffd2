/*
 * Catalog entry pairing a shift id with its display name.
 */
namespace Cajas.Core.Models;

public class Turno
{
    public int IdTurno { get; set; }
    public string Nombre { get; set; } = string.Empty;
}
