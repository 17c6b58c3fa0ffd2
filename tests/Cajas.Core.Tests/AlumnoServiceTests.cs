/*
 * Exercises AlumnoService against a fresh seeded database from BaseDatosPrueba. Students are
 * created with Crear, read back by id or matricula, searched with Buscar's four optional filters,
 * edited with Actualizar and deactivated with Desactivar. Each test builds its own database, so
 * ids and seed rows such as turnos 1 and 2 start the same every time.
 */
using Cajas.Core.Models;
using Cajas.Core.Services;

namespace Cajas.Core.Tests;

public class AlumnoServiceTests
{
    [Fact]
    public void Crear_y_Buscar_por_matricula_nombre_sin_acentos_apellido_y_especialidad()
    {
        using var db = new BaseDatosPrueba();
        var catalogos = new CatalogosService(db.Contexto);
        catalogos.GuardarEspecialidad(new Especialidad { Nombre = "INFORMÁTICA" });
        catalogos.GuardarEspecialidad(new Especialidad { Nombre = "CONTABILIDAD" });
        // Specialty ids are assigned by the database, so they are looked up by name instead of
        // assumed.
        var esp = catalogos.ObtenerEspecialidades().ToDictionary(e => e.Nombre, e => e.IdEspecialidad);
        var s = new AlumnoService(db.Contexto);

        var idJose = s.Crear(new Alumno { Matricula = "A1001", Nombres = "José Luis", Apellido1 = "Pérez",
            Apellido2 = "Núñez", IdEspecialidad = esp["INFORMÁTICA"], IdTurno = 1, UsuarioCreacionId = 1 });
        s.Crear(new Alumno { Matricula = "B2002", Nombres = "María", Apellido1 = "López",
            IdEspecialidad = esp["CONTABILIDAD"], UsuarioCreacionId = 1 });

        var creado = s.ObtenerPorId(idJose)!;
        Assert.Equal("A1001", creado.Matricula);
        Assert.Equal("INFORMÁTICA", creado.EspecialidadNombre);
        // Turno 1 comes from the seed data and Estatus was never set, so these check the joined
        // turno name and the status the service fills in.
        Assert.Equal("MATUTINO", creado.TurnoNombre);
        Assert.Equal("Inscrito", creado.Estatus);
        Assert.Equal(idJose, s.ObtenerPorMatricula("A1001")!.IdAlumno);

        // Buscar takes matricula, name, surname and specialty. A partial matricula such as "100"
        // matches A1001 but not B2002, and "Jose" and "nunez" find José and Núñez whatever the
        // accents and case.
        Assert.Equal(idJose, Assert.Single(s.Buscar("100", null, null, null)).IdAlumno);
        Assert.Equal(idJose, Assert.Single(s.Buscar(null, "Jose", null, null)).IdAlumno);
        Assert.Equal(idJose, Assert.Single(s.Buscar(null, null, "nunez", null)).IdAlumno);
        Assert.Equal("B2002", Assert.Single(s.Buscar(null, null, null, esp["CONTABILIDAD"])).Matricula);
        Assert.Equal("B2002", Assert.Single(s.Buscar(null, "MARIA", "lopez", null)).Matricula);
        // Filters combine: A1001 matches the matricula but belongs to INFORMÁTICA, so nothing is
        // returned.
        Assert.Empty(s.Buscar("A1001", null, null, esp["CONTABILIDAD"]));
        // A whitespace-only name acts as no filter, and the order López before Pérez is part of
        // the assertion.
        Assert.Equal(new[] { "B2002", "A1001" }, s.Buscar(null, "  ", null, null).Select(a => a.Matricula));
    }

    [Fact]
    public void Actualizar_guarda_los_cambios()
    {
        using var db = new BaseDatosPrueba();
        var s = new AlumnoService(db.Contexto);
        var id = s.Crear(new Alumno { Matricula = "A1", Nombres = "Ana", Apellido1 = "Ruiz", UsuarioCreacionId = 1 });

        var a = s.ObtenerPorId(id)!;
        a.Nombres = "Ana Sofía";
        a.Apellido2 = "Gómez";
        a.CURP = "RUGA000101MDFXXX01";
        a.IdTurno = 2;
        a.Estatus = "Baja";
        a.UsuarioModificacionId = 2;
        s.Actualizar(a);

        var b = s.ObtenerPorId(id)!;
        Assert.Equal("Ana Sofía", b.Nombres);
        // Apellidos is expected to join Apellido1 and Apellido2 with a space.
        Assert.Equal("Ruiz Gómez", b.Apellidos);
        Assert.Equal("RUGA000101MDFXXX01", b.CURP);
        Assert.Equal("VESPERTINO", b.TurnoNombre);
        Assert.Equal("Baja", b.Estatus);
        Assert.Equal(2, b.UsuarioModificacionId);
        Assert.NotNull(b.FechaModificacion);
    }

    [Fact]
    public void Desactivar_oculta_de_Buscar_pero_no_de_ObtenerPorId()
    {
        using var db = new BaseDatosPrueba();
        var s = new AlumnoService(db.Contexto);
        var id = s.Crear(new Alumno { Matricula = "A1", Nombres = "Ana", Apellido1 = "Ruiz", UsuarioCreacionId = 1 });

        s.Desactivar(id, 1);

        Assert.Empty(s.Buscar("A1", null, null, null));
        // With every filter null, Buscar still leaves out the inactive student, while ObtenerPorId
        // returns the row with Activo set to 0.
        Assert.Empty(s.Buscar(null, null, null, null));
        var a = s.ObtenerPorId(id)!;
        Assert.Equal(0, a.Activo);
        Assert.Equal(1, a.UsuarioModificacionId);
    }
}
