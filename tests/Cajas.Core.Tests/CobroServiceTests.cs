/*
 * Tests receipt generation in CobroService. Preparar creates one payment concept and one student,
 * and Cobrar wraps GenerarRecibo by turning (concept, quantity, unit cost, notes) tuples into
 * detail lines. Folios, totals, joined names, date and cashier filters, and cancellation are all
 * checked on receipts made this way.
 */
using Cajas.Core.Models;
using Cajas.Core.Services;
using Microsoft.Extensions.Logging.Abstractions;

namespace Cajas.Core.Tests;

public class CobroServiceTests
{
    private static (CobroService Cobro, int IdAlumno, int IdConcepto) Preparar(BaseDatosPrueba db)
    {
        var catalogos = new CatalogosService(db.Contexto);
        var concepto = new ConceptoPago { Clave = "INS", Descripcion = "INSCRIPCIÓN", CostoBase = 500m };
        catalogos.GuardarConceptoPago(concepto);
        var idAlumno = new AlumnoService(db.Contexto).Crear(
            new Alumno { Matricula = "A1", Nombres = "Ana", Apellido1 = "Ruiz", UsuarioCreacionId = 1 });
        return (new CobroService(db.Contexto, NullLogger<CobroService>.Instance), idAlumno, concepto.IdConcepto);
    }

    /// <summary>
    /// Subtotal is computed here as Cantidad times Costo, for example 3 × 150.25 = 450.75, so the
    /// service receives lines that already carry their subtotals.
    /// </summary>
    private static Recibo Cobrar(CobroService cobro, int idAlumno, int cajero, params (int IdConcepto, int Cantidad, decimal Costo, string? Notas)[] lineas) =>
        cobro.GenerarRecibo(
            new Recibo { IdAlumno = idAlumno, IdUsuario_Cajero = cajero, UsuarioCreacionId = cajero, Estatus = "Pagado" },
            lineas.Select(l => new DetalleRecibo
            {
                IdConcepto = l.IdConcepto, Cantidad = l.Cantidad, CostoUnitario = l.Costo,
                Subtotal = l.Cantidad * l.Costo, Notas = l.Notas
            }).ToList());

    [Fact]
    public void GenerarRecibo_da_folios_consecutivos_del_dia_y_total_de_las_lineas()
    {
        using var db = new BaseDatosPrueba();
        var (cobro, idAlumno, idConcepto) = Preparar(db);
        var hoy = DateTime.Now.ToString("yyyyMMdd");

        var r1 = Cobrar(cobro, idAlumno, 3, (idConcepto, 1, 500m, null), (idConcepto, 3, 150.25m, "ALGEBRA\nQUÍMICA\nFÍSICA"));
        var r2 = Cobrar(cobro, idAlumno, 3, (idConcepto, 1, 80m, null));

        // Folios follow REC-yyyyMMdd-NNN with a three-digit daily counter. After two saved
        // receipts, GenerarFolio gives 003.
        Assert.Equal($"REC-{hoy}-001", r1.Folio);
        Assert.Equal($"REC-{hoy}-002", r2.Folio);
        Assert.Equal($"REC-{hoy}-003", cobro.GenerarFolio());
        // The total is the sum of the line subtotals: 500 + 450.75 = 950.75.
        Assert.Equal(950.75m, r1.Total);

        var leido = cobro.ObtenerRecibo(r1.IdRecibo)!;
        Assert.Equal((r1.Folio, 950.75m, "Pagado", "A1", "Caja Principal"),
            (leido.Folio, leido.Total, leido.Estatus, leido.AlumnoMatricula, leido.CajeroNombre));
        Assert.Equal(2, leido.Detalles.Count);
        var materias = leido.Detalles.Single(d => d.Cantidad == 3);
        Assert.Equal((150.25m, 450.75m, "ALGEBRA\nQUÍMICA\nFÍSICA", "INS"),
            (materias.CostoUnitario, materias.Subtotal, materias.Notas, materias.ConceptoClave));
        // An id with no receipt gives null.
        Assert.Null(cobro.ObtenerRecibo(999));
    }

    [Fact]
    public void GenerarRecibo_continua_despues_del_ultimo_folio_del_dia()
    {
        using var db = new BaseDatosPrueba();
        var (cobro, idAlumno, idConcepto) = Preparar(db);
        var hoy = DateTime.Now.ToString("yyyyMMdd");
        // Two folios are inserted directly: one from another day with a higher counter, and one
        // from today ending in 009. The next folio must ignore the other day and continue at 010.
        db.Exec(@"INSERT INTO Recibos (Folio, IdAlumno, IdUsuario_Cajero, Total, UsuarioCreacionId)
                VALUES ('REC-20000101-041', @A, 3, 1, 3), (@F, @A, 3, 1, 3)", new { A = idAlumno, F = $"REC-{hoy}-009" });

        Assert.Equal($"REC-{hoy}-010", Cobrar(cobro, idAlumno, 3, (idConcepto, 1, 1m, null)).Folio);
    }

    [Fact]
    public void ObtenerRecibos_filtra_por_fechas_y_cajero_y_AnularRecibo_marca_Cancelado()
    {
        using var db = new BaseDatosPrueba();
        var (cobro, idAlumno, idConcepto) = Preparar(db);
        var deCaja = Cobrar(cobro, idAlumno, 3, (idConcepto, 1, 100m, null));
        var deSupervisor = Cobrar(cobro, idAlumno, 2, (idConcepto, 1, 200m, null));
        var deAyer = Cobrar(cobro, idAlumno, 3, (idConcepto, 1, 300m, null));
        var ayer = DateTime.Today.AddDays(-1);
        // The third receipt is moved to the last second of yesterday, so the date ranges are
        // tested at the day boundary.
        db.Exec("UPDATE Recibos SET FechaHora = @F WHERE IdRecibo = @Id",
                new { F = ayer.ToString("yyyy-MM-dd 23:59:59"), Id = deAyer.IdRecibo });

        // Both sides are sorted here, so only membership is checked.
        Assert.Equal(new[] { deCaja.IdRecibo, deSupervisor.IdRecibo }.Order(),
            cobro.ObtenerRecibos(DateTime.Today, DateTime.Today, null).Select(r => r.IdRecibo).Order());
        // This comparison is unsorted, so today's receipt must come before yesterday's. Filtering
        // by cashier 3 leaves out the supervisor's receipt.
        Assert.Equal(new[] { deCaja.IdRecibo, deAyer.IdRecibo },
            cobro.ObtenerRecibos(ayer, DateTime.Today, 3).Select(r => r.IdRecibo));
        Assert.Equal(deAyer.IdRecibo, Assert.Single(cobro.ObtenerRecibos(ayer, ayer, null)).IdRecibo);

        cobro.AnularRecibo(deCaja.IdRecibo, 2);

        var anulado = cobro.ObtenerRecibo(deCaja.IdRecibo)!;
        Assert.Equal("Cancelado", anulado.Estatus);
        Assert.Equal(2, anulado.UsuarioModificacionId);
        Assert.Equal("Pagado", cobro.ObtenerRecibo(deSupervisor.IdRecibo)!.Estatus);
        // A cancelled receipt stays in the listing with its new status.
        Assert.Contains(cobro.ObtenerRecibos(DateTime.Today, DateTime.Today, 3), r => r.IdRecibo == deCaja.IdRecibo && r.Estatus == "Cancelado");
    }
}
