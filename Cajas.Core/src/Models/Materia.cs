/*
 * Holds one subject: its id, key, name and optional semester id and name.
 */
namespace Cajas.Core.Models;

public class Materia
{
    public int IdMateria { get; set; }
    public string Clave { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public int? IdSemestre { get; set; }
    public string? SemestreNombre { get; set; }
}
