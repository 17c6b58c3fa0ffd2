/*
 * Tests for the cash-register shift service: opening a shift per cashier, closing it against its
 * fund and paid receipts, reopening a closed one, and querying its history and receipt detail.
 * Each test builds its own `BaseDatosPrueba`, so ids and seeded users start from the same state.
 * `Servicio` shares that database's context with a `BitacoraService`, so audit events land in the
 * same store the test reads back. `Cobrador` seeds one concept and one student, then hands back a
 * closure that issues paid receipts for any cashier and amount.
 */
using Cajas.Core.Models;
using Cajas.Core.Services;
using Microsoft.Extensions.Logging.Abstractions;

namespace Cajas.Core.Tests;

public class CorteCajaServiceTests
{
    /// <summary>
    /// The `BitacoraService` is built on the same context, so the `AperturaCorte` events it writes
    /// can be read back by `ObtenerHistorial` in the assertions.
    /// </summary>
    private static CorteCajaService Servicio(BaseDatosPrueba db) =>
        new(db.Contexto, new BitacoraService(db.Contexto), NullLogger<CorteCajaService>.Instance);

    /// <summary>
    /// Creates the concept and the student at the moment it is called, then returns a closure that
    /// takes a cashier id and an amount. Every call to the closure issues one receipt through
    /// `CobroService.GenerarRecibo` for that same student and concept.
    /// </summary>
    private static Func<int, decimal, Recibo> Cobrador(BaseDatosPrueba db)
    {
        var concepto = new ConceptoPago { Clave = "INS", Descripcion = "INSCRIPCIÓN", CostoBase = 1m };
        new CatalogosService(db.Contexto).GuardarConceptoPago(concepto);
        var idAlumno = new AlumnoService(db.Contexto).Crear(
            new Alumno { Matricula = "A1", Nombres = "Ana", Apellido1 = "Ruiz", UsuarioCreacionId = 1 });
        var cobro = new CobroService(db.Contexto, NullLogger<CobroService>.Instance);
        // Each receipt carries a single line of quantity 1 priced at `monto`, so its total equals
        // `monto`; it is created with status "Pagado".
        return (cajero, monto) => cobro.GenerarRecibo(
            new Recibo { IdAlumno = idAlumno, IdUsuario_Cajero = cajero, UsuarioCreacionId = cajero, Estatus = "Pagado" },
            new List<DetalleRecibo> { new() { IdConcepto = concepto.IdConcepto, Cantidad = 1, CostoUnitario = monto, Subtotal = monto } });
    }

    [Fact]
    public void AbrirCorte_dos_veces_devuelve_el_mismo_corte()
    {
        using var db = new BaseDatosPrueba();
        var s = Servicio(db);

        // The second call passes a different fund and no observations, yet it must return the
        // already open shift unchanged: fund 500 and "Inicio".
        var c1 = s.AbrirCorte(3, 500m, "Inicio");
        var c2 = s.AbrirCorte(3, 900m);

        Assert.Equal(c1.IdCorte, c2.IdCorte);
        // Cashier id 3 is the seeded user whose name is expected to show as "Caja Principal".
        Assert.Equal("Caja Principal", c1.CajeroNombre);
        Assert.Equal(("Abierto", 500m, "Inicio"), (c2.Estatus, c2.FondoApertura, c2.Observaciones));
        Assert.Equal(c1.IdCorte, s.ObtenerCorteActual(3)!.IdCorte);
        Assert.Null(s.ObtenerCorteActual(2));
        // Opening twice writes only one `AperturaCorte` audit entry, because the second call
        // reuses the open shift.
        Assert.Single(new BitacoraService(db.Contexto).ObtenerHistorial(), b => b.TipoEvento == "AperturaCorte");
    }

    [Fact]
    public void CerrarCorte_calcula_contra_fondo_y_recibos_pagados_y_bloquea_abrir_el_mismo_dia()
    {
        using var db = new BaseDatosPrueba();
        var s = Servicio(db);
        var cobrar = Cobrador(db);
        // This receipt is moved to a timestamp long before the shift opens, so it must not count
        // toward the shift even though it belongs to cashier 3.
        var anterior = cobrar(3, 4000m);
        db.Exec("UPDATE Recibos SET FechaHora = '2000-01-01 10:00:00' WHERE IdRecibo = @Id", new { Id = anterior.IdRecibo });
        var corte = s.AbrirCorte(3, 200m, "Apertura");
        cobrar(3, 1000m);
        cobrar(3, 500m);
        // The receipt of cashier 2 and the annulled one of cashier 3 are both excluded, so the
        // calculated total is 1000 + 500 = 1500.
        cobrar(2, 700m);
        new CobroService(db.Contexto, NullLogger<CobroService>.Instance).AnularRecibo(cobrar(3, 300m).IdRecibo, 2);

        var cerrado = s.CerrarCorte(corte.IdCorte, 1650m, "Faltante");

        // The difference is measured against fund plus calculated: 1650 − (200 + 1500) = −50,
        // while `MontoCalculado` itself leaves the fund out.
        Assert.Equal(("Cerrado", 1500m, 1650m, -50m), (cerrado.Estatus, cerrado.MontoCalculado, cerrado.MontoDeclarado, cerrado.Diferencia));
        Assert.NotNull(cerrado.FechaCorte);
        // Closing observations are appended to the opening ones with " | Cierre: ".
        Assert.Equal("Apertura | Cierre: Faltante", cerrado.Observaciones);
        Assert.Null(s.ObtenerCorteActual(3));
        // Cashier 3 already closed a shift today, so opening another throws, while cashier 2 is
        // unaffected and still gets an open shift.
        Assert.Throws<InvalidOperationException>(() => s.AbrirCorte(3));
        Assert.Equal("Abierto", s.AbrirCorte(2).Estatus);
    }

    [Fact]
    public void ReabrirCorte_marca_Reabierto_y_abre_uno_nuevo_para_el_mismo_cajero()
    {
        using var db = new BaseDatosPrueba();
        var s = Servicio(db);
        var original = s.AbrirCorte(3, 250m, "Turno");
        s.CerrarCorte(original.IdCorte, 250m, "Cuadra");

        // The second argument is the id of the user who performs the reopening; the new shift
        // still belongs to the original cashier, 3.
        var nuevo = s.ReabrirCorte(original.IdCorte, 2);

        Assert.Equal("Reabierto", s.ObtenerPorId(original.IdCorte)!.Estatus);
        Assert.NotEqual(original.IdCorte, nuevo.IdCorte);
        Assert.Equal(("Abierto", 3, 250m), (nuevo.Estatus, nuevo.IdUsuario_Cajero, nuevo.FondoApertura));
        // The new shift inherits the closed shift's combined observations, plus a suffix naming
        // the shift it replaces.
        Assert.Equal($"Turno | Cierre: Cuadra [Reapertura del corte {original.IdCorte}]", nuevo.Observaciones);
        Assert.Equal(nuevo.IdCorte, s.ObtenerCorteActual(3)!.IdCorte);
        // After the reopening, `AbrirCorte` for cashier 3 returns the new open shift instead of
        // throwing as it would after a plain close.
        Assert.Equal(nuevo.IdCorte, s.AbrirCorte(3).IdCorte);
        // A shift already marked Reabierto can't be reopened again, and neither can one that is
        // still open.
        Assert.Throws<InvalidOperationException>(() => s.ReabrirCorte(original.IdCorte, 2));
        Assert.Throws<InvalidOperationException>(() => s.ReabrirCorte(nuevo.IdCorte, 2));
    }

    [Fact]
    public void CerrarCorte_sin_observaciones_conserva_las_de_apertura()
    {
        using var db = new BaseDatosPrueba();
        var s = Servicio(db);
        var corte = s.AbrirCorte(3, 100m, "Fondo en billetes de 50");

        // With no closing observations, nothing is appended, not even the " | Cierre: " separator.
        Assert.Equal("Fondo en billetes de 50", s.CerrarCorte(corte.IdCorte, 100m).Observaciones);
    }

    [Fact]
    public void ObtenerHistorial_filtra_por_usuario_y_fechas()
    {
        using var db = new BaseDatosPrueba();
        var s = Servicio(db);
        var viejo = s.AbrirCorte(3);
        s.CerrarCorte(viejo.IdCorte, 0m);
        // Moves the first shift's start and end to a past day, so that date filters can tell it
        // apart from the two shifts opened today.
        db.Exec("UPDATE CortesCaja SET FechaInicio = '2024-03-10 08:00:00', FechaCorte = '2024-03-10 20:00:00' WHERE IdCorte = @Id", new { Id = viejo.IdCorte });
        var hoyCaja = s.AbrirCorte(3);
        var hoySup = s.AbrirCorte(2);

        // History for a cashier comes newest first: today's shift, then the backdated one.
        Assert.Equal(new[] { hoyCaja.IdCorte, viejo.IdCorte }, s.ObtenerHistorial(3).Select(c => c.IdCorte));
        Assert.Equal(new[] { hoySup.IdCorte }, s.ObtenerHistorial(2).Select(c => c.IdCorte));
        Assert.Equal(3, s.ObtenerHistorial(null).Count());
        // A range whose start and end are the same calendar day still finds the shift opened at
        // 08:00, so the end date covers that whole day.
        Assert.Equal(viejo.IdCorte, Assert.Single(s.ObtenerHistorial(null, new DateTime(2024, 3, 10), new DateTime(2024, 3, 10))).IdCorte);
        Assert.Equal(2, s.ObtenerHistorial(null, DateTime.Today).Count());
        // The only shift of cashier 2 opened today, which lies after this end date, so the result
        // is empty.
        Assert.Empty(s.ObtenerHistorial(2, null, new DateTime(2024, 12, 31)));
    }

    [Fact]
    public void ObtenerDetalleCorte_lista_los_recibos_pagados_del_corte()
    {
        using var db = new BaseDatosPrueba();
        var s = Servicio(db);
        var cobrar = Cobrador(db);
        var corte = s.AbrirCorte(3);
        var r1 = cobrar(3, 100m);
        var r2 = cobrar(3, 250m);
        cobrar(2, 999m);
        new CobroService(db.Contexto, NullLogger<CobroService>.Instance).AnularRecibo(cobrar(3, 50m).IdRecibo, 2);
        s.CerrarCorte(corte.IdCorte, 350m);

        // The rows are read as `dynamic`, so each property is cast explicitly; `Total` arrives as
        // a double and is converted to decimal.
        var detalle = s.ObtenerDetalleCorte(corte.IdCorte).Cast<dynamic>().ToList();

        // Only the two paid receipts of cashier 3 appear; the one of the other cashier and the
        // annulled one are left out.
        Assert.Equal(new[] { r1.Folio, r2.Folio }, detalle.Select(d => (string)d.Folio).Order());
        Assert.Equal(350m, detalle.Sum(d => (decimal)(double)d.Total));
        Assert.All(detalle, d => Assert.Equal("A1", (string)d.Matricula));
        // An unknown shift id yields an empty list rather than an exception.
        Assert.Empty(s.ObtenerDetalleCorte(999));
    }
}
