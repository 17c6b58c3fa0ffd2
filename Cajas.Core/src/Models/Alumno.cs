/*
 * Holds one student row plus display-only names of its specialty, shift, semester and group; the
 * four nullable Id fields link to those catalogs and may be unset.
 */
namespace Cajas.Core.Models;

public class Alumno
{
    public int IdAlumno { get; set; }
    public string Matricula { get; set; } = string.Empty;
    public string Nombres { get; set; } = string.Empty;
    public string Apellido1 { get; set; } = string.Empty;
    public string? Apellido2 { get; set; }
    public string? Genero { get; set; }
    public string? FechaNacimiento { get; set; }
    public string? CURP { get; set; }
    public int? IdEspecialidad { get; set; }
    public int? IdTurno { get; set; }
    public int? IdSemestre { get; set; }
    public int? IdGrupo { get; set; }
    public string Estatus { get; set; } = "Inscrito";
    public string FechaCreacion { get; set; } = string.Empty;
    public int? UsuarioCreacionId { get; set; }
    public string? FechaModificacion { get; set; }
    public int? UsuarioModificacionId { get; set; }
    public int Activo { get; set; } = 1;

    // Propiedades de navegación para display (no mapeadas a columnas)
    public string? EspecialidadNombre { get; set; }
    public string? TurnoNombre { get; set; }
    public string? SemestreNombre { get; set; }
    public string? GrupoNombre { get; set; }
    /// <summary>
    /// Joins both surnames with one space, or gives Apellido1 alone when Apellido2 is null, empty
    /// or whitespace; for example Apellido1 "X" with Apellido2 "  " gives "X".
    /// </summary>
    public string Apellidos => string.IsNullOrWhiteSpace(Apellido2)
        ? Apellido1
        : $"{Apellido1} {Apellido2}";
}
