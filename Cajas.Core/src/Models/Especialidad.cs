/*
 * Catalog entry pairing a specialty id with its display name.
 */
namespace Cajas.Core.Models;

public class Especialidad
{
    public int IdEspecialidad { get; set; }
    public string Nombre { get; set; } = string.Empty;
}
