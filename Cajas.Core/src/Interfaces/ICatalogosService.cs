/*
 * Contract for maintaining the catalog tables and users. Each catalog has list, save and delete
 * operations, and subjects can also be listed by semester or by payment concept. Users are created
 * or updated with a password passed separately from the Usuario object.
 */
using System.Collections.Generic;
using Cajas.Core.Models;

namespace Cajas.Core.Interfaces;

public interface ICatalogosService
{
    IEnumerable<Especialidad> ObtenerEspecialidades();
    void GuardarEspecialidad(Especialidad item);
    void EliminarEspecialidad(int id);

    IEnumerable<Turno> ObtenerTurnos();
    void GuardarTurno(Turno item);
    void EliminarTurno(int id);

    IEnumerable<Semestre> ObtenerSemestres();
    void GuardarSemestre(Semestre item);
    void EliminarSemestre(int id);

    IEnumerable<Grupo> ObtenerGrupos();
    void GuardarGrupo(Grupo item);
    void EliminarGrupo(int id);

    IEnumerable<Genero> ObtenerGeneros();
    void GuardarGenero(Genero item);
    /// <summary>
    /// Genero is keyed by its text Clave rather than an integer id.
    /// </summary>
    void EliminarGenero(string clave);

    IEnumerable<Materia> ObtenerMaterias();
    IEnumerable<Materia> ObtenerMateriasPorSemestre(int idSemestre);
    void GuardarMateria(Materia item);
    void EliminarMateria(int id);

    IEnumerable<ConceptoPago> ObtenerConceptosPago();
    IEnumerable<ConceptoPago> ObtenerConceptosPagoConMaterias();
    /// <summary>
    /// idMaterias optionally carries the Materia ids to link with the concept.
    /// </summary>
    void GuardarConceptoPago(ConceptoPago item, IEnumerable<int>? idMaterias = null);
    void EliminarConceptoPago(int id);
    IEnumerable<Materia> ObtenerMateriasPorConcepto(int idConcepto);

    IEnumerable<Rol> ObtenerRoles();
    IEnumerable<Usuario> ObtenerUsuarios();
    void CrearUsuario(Usuario usuario, string password);
    void ActualizarUsuario(Usuario usuario, string? nuevoPassword = null);
    void EliminarUsuario(int idUsuario);
}
