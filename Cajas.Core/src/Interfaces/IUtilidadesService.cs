/*
 * Declares database maintenance: table info, emptying checks and emptying, backup, restore and
 * path lookup.
 */
namespace Cajas.Core.Interfaces;

public interface IUtilidadesService
{
    IEnumerable<TableInfo> ObtenerInfoTablas();
    (bool ok, string mensaje) ValidarVaciado(string tableName);
    /// <summary>
    /// Takes many tables at once, while ValidarVaciado checks one table by name.
    /// </summary>
    void VaciarTablas(IEnumerable<string> tableNames, int idUsuarioAdmin);

    void CrearRespaldo(string rutaDestino);
    bool RestaurarRespaldo(string rutaOrigen);
    string ObtenerRutaBaseDatos();
}
