/*
 * Catalog entry pairing a semester id with its display name.
 */
namespace Cajas.Core.Models;

public class Semestre
{
    public int IdSemestre { get; set; }
    public string Nombre { get; set; } = string.Empty;
}
