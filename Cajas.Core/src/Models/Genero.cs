/*
 * Catalog entry pairing a gender key with its display name.
 */
namespace Cajas.Core.Models;

public class Genero
{
    public string Clave { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
}
