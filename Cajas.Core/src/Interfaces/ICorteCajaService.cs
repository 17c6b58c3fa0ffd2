/*
 * Declares the contract for CorteCaja records tied to a user id: opening with an optional starting
 * fund, supervisor reopening, closing with a declared amount, and lookups.
 */
using Cajas.Core.Models;

namespace Cajas.Core.Interfaces;

public interface ICorteCajaService
{
    CorteCaja AbrirCorte(int userId, decimal fondoApertura = 0m, string? observaciones = null);

    CorteCaja ReabrirCorte(int corteId, int userIdSupervisor);

    CorteCaja CerrarCorte(int corteId, decimal montoDeclarado, string? observaciones = null);

    CorteCaja? ObtenerCorteActual(int userId);
    CorteCaja? ObtenerPorId(int id);

    IEnumerable<CorteCaja> ObtenerHistorial(int? userId, DateTime? desde = null, DateTime? hasta = null);

    /// <summary>
    /// Detail rows come back typed only as object, so callers must know their runtime shape.
    /// </summary>
    IEnumerable<object> ObtenerDetalleCorte(int idCorte);
}
