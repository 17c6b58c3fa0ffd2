/*
 * Declares catalog import: one method returns a layout as bytes for a catalog named by string, and
 * each catalog has its own import method returning a ResultadoImportacion.
 */
using Cajas.Core.Models;

namespace Cajas.Core.Interfaces;

public interface IImportacionCatalogosService
{
    byte[] GenerarLayoutExcel(string catalogo);
    /// <summary>
    /// Every import method shares this shape: the input as a Stream plus a purgar flag.
    /// </summary>
    ResultadoImportacion ImportarEspecialidades(Stream excel, bool purgar);
    ResultadoImportacion ImportarTurnos(Stream excel, bool purgar);
    ResultadoImportacion ImportarSemestres(Stream excel, bool purgar);
    ResultadoImportacion ImportarGrupos(Stream excel, bool purgar);
    ResultadoImportacion ImportarMaterias(Stream excel, bool purgar);
    ResultadoImportacion ImportarConceptosPago(Stream excel, bool purgar);
    ResultadoImportacion ImportarAlumnos(Stream excel, bool purgar);
}
