/*
 * Checks that a logged event comes back from ObtenerHistorial with its fields and the joined user
 * name; user 3 is the seeded Caja Principal.
 */
using Cajas.Core.Services;

namespace Cajas.Core.Tests;

public class BitacoraServiceTests
{
    [Fact]
    public void Registrar_aparece_en_el_historial_con_el_nombre_del_usuario()
    {
        using var db = new BaseDatosPrueba();
        var bitacora = new BitacoraService(db.Contexto);

        bitacora.Registrar("Cobro", "Recibo REC-1", 3, "ReciboId=1");

        var e = Assert.Single(bitacora.ObtenerHistorial());
        Assert.Equal("Cobro", e.TipoEvento);
        Assert.Equal("Recibo REC-1", e.Descripcion);
        Assert.Equal("ReciboId=1", e.DatosAdicionales);
        Assert.Equal(3, e.IdUsuario);
        Assert.Equal("Caja Principal", e.UsuarioNombre);
        // FechaHora is a string, so only its local-date prefix is compared.
        Assert.StartsWith(DateTime.Now.ToString("yyyy-MM-dd"), e.FechaHora);
    }
}
