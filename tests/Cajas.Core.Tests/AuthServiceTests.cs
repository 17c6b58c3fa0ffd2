/*
 * Checks Login and CambiarPassword against the seeded users. admin has id 1, role Admin and
 * password Admin123, and caja01 has id 3 and password Cajero123.
 */
using Cajas.Core.Models;
using Cajas.Core.Services;
using Microsoft.Extensions.Logging.Abstractions;

namespace Cajas.Core.Tests;

public class AuthServiceTests
{
    [Fact]
    public void Login_correcto_devuelve_usuario_con_rol()
    {
        using var db = new BaseDatosPrueba();
        var auth = new AuthService(db.Contexto, NullLogger<AuthService>.Instance);

        var u = auth.Login("admin", "Admin123");

        Assert.NotNull(u);
        Assert.Equal(1, u.IdUsuario);
        Assert.Equal("Admin", u.RolNombre);
    }

    [Fact]
    public void Login_con_password_incorrecto_o_usuario_inactivo_devuelve_null()
    {
        using var db = new BaseDatosPrueba();
        var auth = new AuthService(db.Contexto, NullLogger<AuthService>.Instance);
        new CatalogosService(db.Contexto).CrearUsuario(
            new Usuario { Nombre = "Baja", Username = "baja", IdRol = 3, Activo = 0 }, "Baja1234");

        // The password comparison is case-sensitive, an unknown username fails, and an inactive
        // user is refused even with the right password.
        Assert.Null(auth.Login("admin", "admin123"));
        Assert.Null(auth.Login("noexiste", "Admin123"));
        Assert.Null(auth.Login("baja", "Baja1234"));
    }

    [Fact]
    public void CambiarPassword_permite_entrar_solo_con_la_nueva()
    {
        using var db = new BaseDatosPrueba();
        var auth = new AuthService(db.Contexto, NullLogger<AuthService>.Instance);

        // User 3 is the seeded caja01, so the old password must stop working after the change.
        auth.CambiarPassword(3, "Nueva456");

        Assert.NotNull(auth.Login("caja01", "Nueva456"));
        Assert.Null(auth.Login("caja01", "Cajero123"));
    }
}
