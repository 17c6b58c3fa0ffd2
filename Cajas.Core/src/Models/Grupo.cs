/*
 * Catalog entry pairing a group id with its display name.
 */
namespace Cajas.Core.Models;

public class Grupo
{
    public int IdGrupo { get; set; }
    public string Nombre { get; set; } = string.Empty;
}
