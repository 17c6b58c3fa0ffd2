/*
 * Contract for student records: search with nullable criteria, lookup by id or matricula, creation
 * returning an int, update, and deactivation that takes the acting user's id.
 */
using System.Collections.Generic;
using Cajas.Core.Models;

namespace Cajas.Core.Interfaces;

public interface IAlumnoService
{
    IEnumerable<Alumno> Buscar(string? matricula, string? nombre, string? apellido, int? especialidadId);
    Alumno? ObtenerPorId(int id);
    Alumno? ObtenerPorMatricula(string matricula);
    int Crear(Alumno alumno);
    void Actualizar(Alumno alumno);
    void Desactivar(int id, int usuarioId);
}
