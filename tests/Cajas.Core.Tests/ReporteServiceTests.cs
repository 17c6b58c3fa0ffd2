/*
 * Tests the report service's PDF and Excel outputs: receipts, shift reports, price lists, debt
 * reports and a generic table export. The constructor seeds two payment concepts and three
 * students. `Cobrar` issues receipts through the real `CobroService`, so the reports read the same
 * rows the application writes. PDFs are checked by extracting their text with PdfPig and removing
 * all whitespace from both sides before each substring search. Money is formatted with the current
 * culture's "C2", so the expectations match whatever the service prints in that culture.
 */
using System.Data;
using Cajas.Core.Helpers;
using Cajas.Core.Models;
using Cajas.Core.Options;
using Cajas.Core.Services;
using ClosedXML.Excel;
using Microsoft.Extensions.Logging.Abstractions;
using UglyToad.PdfPig;

namespace Cajas.Core.Tests;

public class ReporteServiceTests : IDisposable
{
    private readonly BaseDatosPrueba _db = new();
    private readonly ReporteService _svc;
    private readonly CobroService _cobro;
    /// <summary>
    /// Ids of the concepts and students created in the constructor, shared by every test.
    /// </summary>
    private readonly int _colegiatura, _seguro, _ana, _beto, _carla;

    public ReporteServiceTests()
    {
        // `_db.Institucion` supplies the institution details printed in each PDF header.
        _svc = new ReporteService(_db.Contexto, _db.Institucion);
        _cobro = new CobroService(_db.Contexto, NullLogger<CobroService>.Instance);
        var cat = new CatalogosService(_db.Contexto);
        var col = new ConceptoPago { Clave = "COL", Descripcion = "Colegiatura", CostoBase = 1250.50m };
        // Only the insurance concept charges IVA, and the price list is expected to show it as
        // "Sí".
        var seg = new ConceptoPago { Clave = "SEG", Descripcion = "Seguro Escolar", CostoBase = 150m, AplicaIVA = 1 };
        cat.GuardarConceptoPago(col);
        cat.GuardarConceptoPago(seg);
        (_colegiatura, _seguro) = (col.IdConcepto, seg.IdConcepto);
        var alumnos = new AlumnoService(_db.Contexto);
        _ana = alumnos.Crear(new Alumno { Matricula = "A001", Nombres = "Ana", Apellido1 = "López", Apellido2 = "Ruiz" });
        _beto = alumnos.Crear(new Alumno { Matricula = "A002", Nombres = "Beto", Apellido1 = "Mora" });
        _carla = alumnos.Crear(new Alumno { Matricula = "A003", Nombres = "Carla", Apellido1 = "Núñez" });
    }

    public void Dispose() => _db.Dispose();

    // As CobroViewModel.ConfirmarRecibo builds it: subtotal = quantity × unit cost, subjects joined by "\n".
    private Recibo Cobrar(int idAlumno, int cajero, int idConcepto, int cantidad, decimal costo, string? materias = null) =>
        _cobro.GenerarRecibo(
            new Recibo { IdAlumno = idAlumno, IdUsuario_Cajero = cajero, UsuarioCreacionId = cajero, Estatus = "Pagado" },
            [new DetalleRecibo { IdConcepto = idConcepto, Cantidad = cantidad, CostoUnitario = costo, Subtotal = cantidad * costo, Notas = materias }]);

    private static string Texto(byte[] pdf)
    {
        // Text is gathered from every page, and whitespace is dropped because the extracted text
        // does not keep the layout's spacing.
        using var doc = PdfDocument.Open(pdf);
        return SinEspacios(string.Concat(doc.GetPages().Select(p => p.Text)));
    }

    private static string SinEspacios(string s) => string.Concat(s.Where(c => !char.IsWhiteSpace(c)));

    private static void Contiene(string texto, params string[] esperados)
    {
        // Expected fragments are stripped of whitespace too, so each match ignores line breaks and
        // gaps between words.
        foreach (var e in esperados) Assert.Contains(SinEspacios(e), texto);
    }

    [Fact]
    public void GenerarReciboPdf_MuestraFolioAlumnoConceptosYTotalEnLetras()
    {
        // 2 × 1250.50 = 2501 is the total expected in figures and in words; the two subjects are
        // separated by "\n" and should print as bullet items.
        var r = Cobrar(_ana, 3, _colegiatura, 2, 1250.50m, "Álgebra\nFísica");

        var texto = Texto(_svc.GenerarReciboPdf(r.IdRecibo));

        Contiene(texto, "Escuela de Prueba", $"RECIBO DE PAGO - {r.Folio}", "Cajero: Caja Principal",
            "Matrícula: A001", "Nombre: Ana López Ruiz", "Colegiatura", 1250.50m.ToString("C2"),
            "• Álgebra", "• Física", $"Total: {2501m:C2}", $"Son: {NumeroALetras.Convertir(2501m)}");
        Assert.DoesNotContain("CANCELADO", texto);
    }

    [Fact]
    public void GenerarReciboPdf_ReciboAnulado_LoMarcaCancelado()
    {
        var r = Cobrar(_ana, 3, _seguro, 1, 150m);
        // Annulled by user 1, which the PDF should show as a cancelled mark next to the folio.
        _cobro.AnularRecibo(r.IdRecibo, 1);

        Contiene(Texto(_svc.GenerarReciboPdf(r.IdRecibo)), r.Folio, "** RECIBO CANCELADO **");
    }

    [Fact]
    public void GenerarReporteCortePdf_ListaSoloRecibosPagadosDelCajeroYSumaTotal()
    {
        var cortes = new CorteCajaService(_db.Contexto, new BitacoraService(_db.Contexto), NullLogger<CorteCajaService>.Instance);
        // The opening fund is 200. The paid receipt is 2 × 1250.50 = 2501, while the annulled
        // receipt and the one from cashier 2 stay out. Declaring 2701 = 2501 + 200 therefore gives
        // a difference of 0.
        var corte = cortes.AbrirCorte(3, 200m);
        var pagado = Cobrar(_ana, 3, _colegiatura, 2, 1250.50m);
        var anulado = Cobrar(_beto, 3, _seguro, 1, 150m);
        _cobro.AnularRecibo(anulado.IdRecibo, 3);
        var otroCajero = Cobrar(_carla, 2, _seguro, 1, 150m);
        cortes.CerrarCorte(corte.IdCorte, 2701m, "Sin novedad");

        var texto = Texto(_svc.GenerarReporteCortePdf(corte.IdCorte));

        Contiene(texto, $"REPORTE DE CORTE DE CAJA #{corte.IdCorte}", "Cajero: Caja Principal",
            $"Fondo apertura: {200m:C2}", $"Calculado: {2501m:C2}", $"Declarado: {2701m:C2}", $"Diferencia: {0m:C2}",
            "Estatus: Cerrado", "Observaciones: Sin novedad", pagado.Folio, "A001", "Ana López Ruiz",
            "Total de recibos: 1", $"Importe total: {2501m:C2}", $"Son: {NumeroALetras.Convertir(2501m)}");
        Assert.DoesNotContain(anulado.Folio, texto);
        Assert.DoesNotContain(otroCajero.Folio, texto);
    }

    [Fact]
    public void GenerarListaPreciosPdf_ListaConceptosConPrecioEIva()
    {
        var texto = Texto(_svc.GenerarListaPreciosPdf());

        // Each line of the list shows key, description, price and an IVA label.
        Contiene(texto, "LISTA DE PRECIOS", $"COL Colegiatura {1250.50m:C2} No", $"SEG Seguro Escolar {150m:C2} Sí");
    }

    [Fact]
    public void Encabezado_ImprimeElLogoQueGuardaParametros()
    {
        var logo = Path.Combine(_db.Carpeta, "logo.png");
        // Writes an image file into the test folder and points `LogoPath` at it, so the header has
        // a logo to embed.
        File.WriteAllBytes(logo, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg=="));
        var svc = new ReporteService(_db.Contexto, Microsoft.Extensions.Options.Options.Create(new InstitutionInfo { Name = "X", LogoPath = logo }));

        using var doc = PdfDocument.Open(svc.GenerarListaPreciosPdf());
        // Any embedded image on page 1 proves that the logo was drawn.
        Assert.NotEmpty(doc.GetPage(1).GetImages());
    }

    [Fact]
    public void ObtenerAdeudos_PagadoSoloConPagoVigenteDelConceptoEnRango()
    {
        // Ana paid the tuition concept with one subject, Beto paid only insurance, and Carla's
        // tuition receipt is annulled, so only Ana counts as paid.
        var pago = Cobrar(_ana, 3, _colegiatura, 1, 1250.50m, "Álgebra");
        Cobrar(_beto, 3, _seguro, 1, 150m);
        _cobro.AnularRecibo(Cobrar(_carla, 3, _colegiatura, 1, 1250.50m).IdRecibo, 1);
        var hoy = DateTime.Today;

        var adeudos = _svc.ObtenerAdeudos(_colegiatura, hoy, hoy).ToDictionary(a => a.Matricula);

        Assert.Equal(("Pagado", (int?)pago.IdRecibo, pago.Folio, (decimal?)1250.50m, "Álgebra"),
            (adeudos["A001"].Estatus, adeudos["A001"].IdRecibo, adeudos["A001"].Folio, adeudos["A001"].MontoPagado, adeudos["A001"].MateriasPagadas));
        Assert.Equal("Ana López Ruiz", adeudos["A001"].NombreCompleto);
        Assert.Equal(("Pendiente", (int?)null), (adeudos["A002"].Estatus, adeudos["A002"].IdRecibo));
        Assert.Equal("Pendiente", adeudos["A003"].Estatus);
        // The only payment was made today, so a range starting tomorrow marks every student as
        // pending.
        Assert.All(_svc.ObtenerAdeudos(_colegiatura, hoy.AddDays(1), hoy.AddDays(2)), a => Assert.Equal("Pendiente", a.Estatus));
    }

    [Fact]
    public void ObtenerAdeudos_ConCajero_SoloCuentaSusCobros()
    {
        Cobrar(_ana, 3, _colegiatura, 1, 1250.50m);
        // Beto's payment comes from cashier 2, so with a filter on cashier 3 he is listed as
        // pending.
        Cobrar(_beto, 2, _colegiatura, 1, 1250.50m);

        var adeudos = _svc.ObtenerAdeudos(_colegiatura, DateTime.Today, DateTime.Today, 3).ToDictionary(a => a.Matricula, a => a.Estatus);

        Assert.Equal(new Dictionary<string, string> { ["A001"] = "Pagado", ["A002"] = "Pendiente", ["A003"] = "Pendiente" }, adeudos);
    }

    [Fact]
    public void GenerarAdeudosPdf_MuestraAlumnosEstatusFolioYMontoCobrado()
    {
        var pago = Cobrar(_ana, 3, _colegiatura, 1, 1250.50m);
        var hoy = DateTime.Today;
        // The rows are computed first and then handed to the PDF generator, which works from them:
        // 3 students, 1 paid, 2 pending, 1250.50 collected.
        var datos = _svc.ObtenerAdeudos(_colegiatura, hoy, hoy);

        var texto = Texto(_svc.GenerarAdeudosPdf(datos, "Colegiatura", hoy, hoy));

        Contiene(texto, "REPORTE DE ADEUDOS POR CONCEPTO", $"Concepto: Colegiatura | Periodo: {hoy:dd/MM/yyyy} – {hoy:dd/MM/yyyy}",
            "Total alumnos: 3", "Pagados: 1", "Pendientes: 2", $"Monto cobrado: {1250.50m:C2}",
            "A001", "Ana López Ruiz", "Pagado", pago.Folio, "A002", "Beto Mora", "Pendiente");
    }

    [Fact]
    public void ExportarExcel_EncabezadosEnNegritaNumerosConFormatoYTextoTalCual()
    {
        // Has a text column, a decimal column and a text column, and the second row has a database
        // null in the last column.
        var dt = new DataTable();
        dt.Columns.Add("Folio");
        dt.Columns.Add("Total", typeof(decimal));
        dt.Columns.Add("Estatus");
        dt.Rows.Add("REC-1", 2501.5m, "Pagado");
        dt.Rows.Add("REC-2", 150m, DBNull.Value);

        using var wb = new XLWorkbook(new MemoryStream(_svc.ExportarExcel(dt)));
        var ws = wb.Worksheet("Reporte");

        Assert.Equal(["Folio", "Total", "Estatus"], new[] { 1, 2, 3 }.Select(c => ws.Cell(1, c).GetString()));
        Assert.True(ws.Cell(1, 1).Style.Font.Bold);
        Assert.Equal("REC-1", ws.Cell(2, 1).GetString());
        // The decimal is written as a number, not as text, and given a thousands-and-two-decimals
        // format.
        Assert.Equal(2501.5, ws.Cell(2, 2).GetDouble());
        Assert.Equal("#,##0.00", ws.Cell(2, 2).Style.NumberFormat.Format);
        // A database null becomes an empty cell.
        Assert.Equal("", ws.Cell(3, 3).GetString());
    }
}
