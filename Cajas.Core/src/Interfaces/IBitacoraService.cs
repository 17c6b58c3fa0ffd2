/*
 * Contract for recording Bitacora events with a type, description, user id and optional extra
 * data, and for reading them back.
 */
using System.Collections.Generic;
using Cajas.Core.Models;

namespace Cajas.Core.Interfaces;

public interface IBitacoraService
{
    void Registrar(string tipoEvento, string descripcion, int idUsuario, string? datosAdicionales = null);
    IEnumerable<Bitacora> ObtenerHistorial();
}
