using Cajas.Core.Models;

namespace Cajas.Core.Interfaces;

public interface ICobroService
{
    /// <summary>
    /// Returns a Recibo built from the input header and its detail lines; callers should use the
    /// returned instance.
    /// </summary>
    Recibo GenerarRecibo(Recibo recibo, List<DetalleRecibo> detalle);

    void AnularRecibo(int idRecibo, int userId);

    Recibo? ObtenerRecibo(int idRecibo);

    /// <summary>Lista recibos filtrados por rango de fechas, opcionalmente por cajero.</summary>
    IEnumerable<Recibo> ObtenerRecibos(DateTime desde, DateTime hasta, int? cajeroId);

    string GenerarFolio();
}
