/*
 * Covers CatalogosService. The four id-keyed catalogs share one insert, update and delete test,
 * géneros are keyed by Clave, and materias may have a semester. Payment concepts carry a
 * replaceable list of linked materias. User maintenance must refuse duplicate usernames and blank
 * passwords and keep an active administrator. Expectations rely on seed data such as géneros H and
 * M and three users, among them admin (1), supervisor and caja01 (3).
 */
using Cajas.Core.Models;
using Cajas.Core.Services;
using Microsoft.Extensions.Logging.Abstractions;

namespace Cajas.Core.Tests;

public class CatalogosServiceTests
{
    [Theory]
    [InlineData("Especialidad")]
    [InlineData("Turno")]
    [InlineData("Semestre")]
    [InlineData("Grupo")]
    public void Catalogo_por_id_inserta_actualiza_y_elimina(string catalogo)
    {
        using var db = new BaseDatosPrueba();
        var s = new CatalogosService(db.Contexto);
        (Func<IEnumerable<(int Id, string Nombre)>>, Action<int, string>, Action<int>) ops = catalogo switch
        {
            "Especialidad" => (() => s.ObtenerEspecialidades().Select(x => (x.IdEspecialidad, x.Nombre)),
                (id, n) => s.GuardarEspecialidad(new Especialidad { IdEspecialidad = id, Nombre = n }), s.EliminarEspecialidad),
            "Turno" => (() => s.ObtenerTurnos().Select(x => (x.IdTurno, x.Nombre)),
                (id, n) => s.GuardarTurno(new Turno { IdTurno = id, Nombre = n }), s.EliminarTurno),
            "Semestre" => (() => s.ObtenerSemestres().Select(x => (x.IdSemestre, x.Nombre)),
                (id, n) => s.GuardarSemestre(new Semestre { IdSemestre = id, Nombre = n }), s.EliminarSemestre),
            _ => (() => s.ObtenerGrupos().Select(x => (x.IdGrupo, x.Nombre)),
                (id, n) => s.GuardarGrupo(new Grupo { IdGrupo = id, Nombre = n }), s.EliminarGrupo),
        };
        // Each catalog is reduced to a reader of (id, name) pairs, a saver taking id and name, and
        // a deleter by id; the last switch arm serves Grupo.
        var (leer, guardar, eliminar) = ops;
        // Seed rows may already exist, so counts are checked against this starting number.
        var previos = leer().Count();

        // Id 0 asks for an insert. The new id is then found by name and passed back, so the second
        // save updates that row instead of adding one, as the count of previos + 1 confirms.
        guardar(0, "PRUEBA A");
        var id = leer().Single(x => x.Nombre == "PRUEBA A").Id;
        guardar(id, "PRUEBA B");

        Assert.Equal(previos + 1, leer().Count());
        Assert.Equal("PRUEBA B", leer().Single(x => x.Id == id).Nombre);
        eliminar(id);
        Assert.DoesNotContain(leer(), x => x.Id == id);
        Assert.Equal(previos, leer().Count());
    }

    [Fact]
    public void Genero_se_guarda_y_elimina_por_clave()
    {
        using var db = new BaseDatosPrueba();
        var s = new CatalogosService(db.Contexto);

        s.GuardarGenero(new Genero { Clave = "N", Nombre = "NO BINARIO" });
        s.GuardarGenero(new Genero { Clave = "X", Nombre = "OTRO" });

        // H and M come from the seed, and the expected list is in Clave order.
        Assert.Equal(new[] { "H", "M", "N", "X" }, s.ObtenerGeneros().Select(g => g.Clave));
        Assert.Equal("OTRO", s.ObtenerGeneros().Single(g => g.Clave == "X").Nombre);
        s.EliminarGenero("N");
        Assert.Equal(new[] { "H", "M", "X" }, s.ObtenerGeneros().Select(g => g.Clave));
    }

    [Fact]
    public void Materias_se_guardan_y_se_filtran_por_semestre()
    {
        using var db = new BaseDatosPrueba();
        var s = new CatalogosService(db.Contexto);
        s.GuardarSemestre(new Semestre { Nombre = "1" });
        s.GuardarSemestre(new Semestre { Nombre = "2" });
        var sem = s.ObtenerSemestres().ToDictionary(x => x.Nombre, x => x.IdSemestre);

        s.GuardarMateria(new Materia { Clave = "MAT1", Nombre = "MATEMÁTICAS I", IdSemestre = sem["1"] });
        s.GuardarMateria(new Materia { Clave = "QUI1", Nombre = "QUÍMICA I", IdSemestre = sem["1"] });
        // LIB is saved without IdSemestre, so it appears in ObtenerMaterias but under neither
        // semester.
        s.GuardarMateria(new Materia { Clave = "LIB", Nombre = "LIBRE" });
        var qui = s.ObtenerMaterias().Single(m => m.Clave == "QUI1");
        qui.Clave = "QUI2";
        qui.Nombre = "QUÍMICA II";
        qui.IdSemestre = sem["2"];
        // The update changes the Clave and semester of an existing IdMateria; the total of 3
        // further down shows no new materia was created.
        s.GuardarMateria(qui);

        var primero = Assert.Single(s.ObtenerMateriasPorSemestre(sem["1"]));
        Assert.Equal("MAT1", primero.Clave);
        Assert.Equal("1", primero.SemestreNombre);
        var segundo = Assert.Single(s.ObtenerMateriasPorSemestre(sem["2"]));
        Assert.Equal(("QUI2", "QUÍMICA II", "2"), (segundo.Clave, segundo.Nombre, segundo.SemestreNombre));
        Assert.Equal(3, s.ObtenerMaterias().Count());

        s.EliminarMateria(qui.IdMateria);
        Assert.Empty(s.ObtenerMateriasPorSemestre(sem["2"]));
    }

    [Fact]
    public void ConceptoPago_con_materias_reemplaza_los_vinculos_al_guardar_de_nuevo()
    {
        using var db = new BaseDatosPrueba();
        var s = new CatalogosService(db.Contexto);
        foreach (var (clave, nombre) in new[] { ("A", "ALGEBRA"), ("B", "BIOLOGÍA"), ("C", "CÁLCULO") })
            s.GuardarMateria(new Materia { Clave = clave, Nombre = nombre });
        var ids = s.ObtenerMaterias().ToDictionary(m => m.Clave, m => m.IdMateria);

        var concepto = new ConceptoPago { Clave = "EXT", Descripcion = "EXTRAORDINARIO", CostoBase = 150m, RequiereMaterias = true };
        // Saving a new concept writes the generated id back into the same object, which the later
        // saves and lookups use.
        s.GuardarConceptoPago(concepto, new[] { ids["A"], ids["B"] });
        Assert.NotEqual(0, concepto.IdConcepto);
        Assert.Equal(new[] { "ALGEBRA", "BIOLOGÍA" }, s.ObtenerMateriasPorConcepto(concepto.IdConcepto).Select(m => m.Nombre));

        concepto.Descripcion = "EXAMEN EXTRAORDINARIO";
        concepto.CostoBase = 175.5m;
        concepto.AplicaIVA = 1;
        // Saving with a new list replaces the old links: A disappears, the repeated C is stored
        // once, and the result reads BIOLOGÍA then CÁLCULO even though C was passed first.
        s.GuardarConceptoPago(concepto, new[] { ids["C"], ids["B"], ids["C"] });

        var guardado = Assert.Single(s.ObtenerConceptosPagoConMaterias());
        Assert.Equal(("EXAMEN EXTRAORDINARIO", 175.5m, 1, true),
            (guardado.Descripcion, guardado.CostoBase, guardado.AplicaIVA, guardado.RequiereMaterias));
        Assert.Equal(new[] { "BIOLOGÍA", "CÁLCULO" }, guardado.Materias.Select(m => m.Nombre));

        // Saving without a materias list leaves the two existing links in place.
        s.GuardarConceptoPago(concepto);
        Assert.Equal(2, s.ObtenerMateriasPorConcepto(concepto.IdConcepto).Count());

        s.EliminarConceptoPago(concepto.IdConcepto);
        Assert.Empty(s.ObtenerConceptosPago());
    }

    [Fact]
    public void CrearUsuario_rechaza_username_repetido_y_password_vacio()
    {
        using var db = new BaseDatosPrueba();
        var s = new CatalogosService(db.Contexto);

        Assert.Throws<InvalidOperationException>(() =>
            s.CrearUsuario(new Usuario { Nombre = "Otro", Username = "admin", IdRol = 3 }, "Otro1234"));
        // A free username is used here, so only the blank password can cause the
        // ArgumentException.
        Assert.Throws<ArgumentException>(() =>
            s.CrearUsuario(new Usuario { Nombre = "Otro", Username = "otro", IdRol = 3 }, "  "));
        var caja = s.ObtenerUsuarios().Single(u => u.Username == "caja01");
        // Renaming caja01 to the existing username supervisor must also be refused. The count of 3
        // shows that none of the failed calls added a row.
        caja.Username = "supervisor";
        Assert.Throws<InvalidOperationException>(() => s.ActualizarUsuario(caja));
        Assert.Equal(3, s.ObtenerUsuarios().Count());
    }

    [Fact]
    public void ActualizarUsuario_con_y_sin_password()
    {
        using var db = new BaseDatosPrueba();
        var s = new CatalogosService(db.Contexto);
        var auth = new AuthService(db.Contexto, NullLogger<AuthService>.Instance);
        s.CrearUsuario(new Usuario { Nombre = "Caja Dos", Username = "caja02", IdRol = 3 }, "Caja0202");
        var u = s.ObtenerUsuarios().Single(x => x.Username == "caja02");

        u.Nombre = "Caja 2";
        u.Username = "caja2";
        u.IdRol = 2;
        // A null password updates the name, username and role but keeps the old password; role 2
        // is expected to read Supervisor.
        s.ActualizarUsuario(u, null);
        var sinCambio = auth.Login("caja2", "Caja0202");
        Assert.NotNull(sinCambio);
        Assert.Equal(("Caja 2", "Supervisor"), (sinCambio.Nombre, sinCambio.RolNombre));

        s.ActualizarUsuario(u, "Nueva9999");
        Assert.NotNull(auth.Login("caja2", "Nueva9999"));
        Assert.Null(auth.Login("caja2", "Caja0202"));
    }

    [Fact]
    public void EliminarUsuario_no_borra_al_ultimo_admin_activo()
    {
        using var db = new BaseDatosPrueba();
        var s = new CatalogosService(db.Contexto);
        s.CrearUsuario(new Usuario { Nombre = "Admin Dos", Username = "admin2", IdRol = 1, Activo = 0 }, "Admin2222");

        // An inactive administrator does not count, so deleting user 1 would leave no active admin
        // and is refused.
        Assert.Throws<InvalidOperationException>(() => s.EliminarUsuario(1));

        var admin2 = s.ObtenerUsuarios().Single(u => u.Username == "admin2");
        admin2.Activo = 1;
        s.ActualizarUsuario(admin2);
        s.EliminarUsuario(1);
        Assert.DoesNotContain(s.ObtenerUsuarios(), u => u.IdUsuario == 1);
        // Once admin2 is active, user 1 can be deleted, but admin2 is then the last active admin
        // and cannot be.
        Assert.Throws<InvalidOperationException>(() => s.EliminarUsuario(admin2.IdUsuario));
        s.EliminarUsuario(3);
        // Deleting an id that no longer exists also throws InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => s.EliminarUsuario(3));
    }
}
