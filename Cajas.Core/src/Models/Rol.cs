/*
 * Catalog entry pairing a role id with its display name.
 */
namespace Cajas.Core.Models;

public class Rol
{
    public int IdRol { get; set; }
    public string Nombre { get; set; } = string.Empty;
}
