/*
 * Declares report output: receipt, cut and price-list PDFs and DataTable exports all come back as
 * byte arrays.
 */
using Cajas.Core.Models;
using System.Data;

namespace Cajas.Core.Interfaces;

public interface IReporteService
{
    byte[] GenerarReciboPdf(int idRecibo);
    byte[] GenerarReporteCortePdf(int idCorte);
    byte[] GenerarListaPreciosPdf();
    byte[] ExportarExcel(DataTable datos);

    IEnumerable<AdeudoAlumno> ObtenerAdeudos(
        int idConcepto, DateTime desde, DateTime hasta, int? cajeroId = null);

    /// <summary>
    /// Takes an already computed sequence, such as ObtenerAdeudos returns, plus concept text and
    /// range.
    /// </summary>
    byte[] GenerarAdeudosPdf(IEnumerable<AdeudoAlumno> datos, string concepto,
        DateTime desde, DateTime hasta);
}
