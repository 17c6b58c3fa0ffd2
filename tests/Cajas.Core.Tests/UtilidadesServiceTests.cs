/*
 * Exercises the utilities service against a SQLite database held by BaseDatosPrueba, which xUnit
 * builds anew for each test because it creates a new class instance per test. Assertions read the
 * same file back through _db.Sql. The tests cover the table inventory and how references between
 * tables block clearing. They also cover validating and clearing tables, including reseeding of
 * roles, the admin user and payment concepts, and backup and restore round trips with their
 * failure paths.
 */
using Cajas.Core.Options;
using Cajas.Core.Services;
using Dapper;
using Microsoft.Data.Sqlite;

namespace Cajas.Core.Tests;

public class UtilidadesServiceTests : IDisposable
{
    private readonly BaseDatosPrueba _db = new();
    private readonly UtilidadesService _svc;

    /// <summary>
    /// The connection string points at RutaDb, the same file behind _db.Contexto, so both routes
    /// the service uses reach one database.
    /// </summary>
    public UtilidadesServiceTests() => _svc = new UtilidadesService(_db.Contexto,
        Microsoft.Extensions.Options.Options.Create(new ConnectionStrings { DefaultConnection = $"Data Source={_db.RutaDb}" }));

    public void Dispose() => _db.Dispose();

    [Fact]
    public void ObtenerInfoTablas_CuentaFilasYBloqueaLasReferenciadas()
    {
        var info = _svc.ObtenerInfoTablas().ToDictionary(t => t.TableName);

        // The seeded database has three roles, and its three users reference them.
        Assert.Equal(12, info.Count);
        var roles = info["Cat_Roles"];
        Assert.Equal(3, roles.RecordCount);
        Assert.False(roles.CanClear);
        Assert.Equal("Bloqueado: la tabla 'Cat_Usuarios' tiene 3 registro(s) que hacen referencia a esta.", roles.BlockedReason);
        // Users reference roles, but no rows reference users here, so only references coming into
        // a table block it.
        Assert.True(info["Cat_Usuarios"].CanClear);
        Assert.Equal(0, info["Bitacora"].RecordCount);
    }

    [Theory]
    [InlineData("Bitacora", true, "")]
    [InlineData("Cat_Roles", false, "Bloqueado: la tabla 'Cat_Usuarios' tiene 3 registro(s) que hacen referencia a esta.")]
    [InlineData("Cat_Materias", false, "Tabla desconocida.")]
    public void ValidarVaciado_SeguraBloqueadaODesconocida(string tabla, bool ok, string mensaje)
    {
        // Later tests insert into Cat_Materias, yet the validator answers unknown for it, so it
        // accepts only the tables it recognises.
        Assert.Equal((ok, mensaje), _svc.ValidarVaciado(tabla));
    }

    [Fact]
    public void VaciarTablas_ReferenciadaPorOtraQueNoSeVacia_LanzaSinBorrar()
    {
        // Users still reference the roles and are not in the list, so the whole call throws and
        // deletes nothing, not even Bitacora. The message uses the label 'Roles' rather than the
        // table name.
        var ex = Assert.Throws<InvalidOperationException>(() => _svc.VaciarTablas(["Cat_Roles", "Bitacora"], 1));

        Assert.Contains("No se puede vaciar 'Roles'", ex.Message);
        Assert.Equal(3, _db.Sql<int>("SELECT COUNT(*) FROM Cat_Roles").Single());
    }

    [Fact]
    public void VaciarTablas_ConSusReferenciasEnLaMismaLlamada_VaciaTodas()
    {
        // This concept is not cleared. The detail row points at it, so it must survive while its
        // dependents go.
        _db.Exec("INSERT INTO Cat_ConceptosPago (Clave, Descripcion, CostoBase) VALUES ('X', 'X', 1)");
        _db.Exec("INSERT INTO Alumnos (Matricula, Nombres, Apellido1) VALUES ('A1', 'ANA', 'LOPEZ')");
        _db.Exec("INSERT INTO Recibos (Folio, IdAlumno, IdUsuario_Cajero, Total, UsuarioCreacionId) VALUES ('F1', 1, 3, 1, 3)");
        _db.Exec("INSERT INTO Detalle_Recibos (IdRecibo, IdConcepto, CostoUnitario, Subtotal) VALUES (1, 1, 1, 1)");

        // The lowercase "alumnos" shows names match regardless of case. Recibos depends on
        // Alumnos, so tables whose references are all in the same call are allowed.
        _svc.VaciarTablas(["alumnos", "Recibos", "Detalle_Recibos"], 1);

        Assert.Equal(0, _db.Sql<int>("SELECT (SELECT COUNT(*) FROM Alumnos) + (SELECT COUNT(*) FROM Recibos) + (SELECT COUNT(*) FROM Detalle_Recibos)").Single());
        Assert.Equal(1, _db.Sql<int>("SELECT COUNT(*) FROM Cat_ConceptosPago").Single());
    }

    [Fact]
    public void VaciarTablas_SemestresQueUsanLasMaterias_SeBloquea()
    {
        // One subject pointing at semester 1 yields the "1 registro(s)" count in both the
        // validator and the clear attempt.
        _db.Exec("INSERT INTO Cat_Semestre (Nombre) VALUES ('1')");
        _db.Exec("INSERT INTO Cat_Materias (Clave, Nombre, IdSemestre) VALUES ('M1', 'MATE', 1)");

        Assert.Equal((false, "Bloqueado: la tabla 'Cat_Materias' tiene 1 registro(s) que hacen referencia a esta."),
            _svc.ValidarVaciado("Cat_Semestre"));
        Assert.Throws<InvalidOperationException>(() => _svc.VaciarTablas(["Cat_Semestre"], 1));
        Assert.Equal(1, _db.Sql<int>("SELECT COUNT(*) FROM Cat_Semestre").Single());
    }

    [Fact]
    public void VaciarTablas_ConceptosConMaterias_BorraSusVinculosConLasLlavesApagadasYLasVuelveAEncender()
    {
        _db.Exec("INSERT INTO Cat_ConceptosPago (Clave, Descripcion, CostoBase) VALUES ('X', 'X', 1)");
        _db.Exec("INSERT INTO Cat_Materias (Clave, Nombre) VALUES ('M1', 'MATE')");
        // This link row ties concept 1 to subject 1, so clearing concepts must remove it too.
        _db.Exec("INSERT INTO ConceptoPago_Materias (IdConcepto, IdMateria) VALUES (1, 1)");

        _svc.VaciarTablas(["Cat_ConceptosPago"], 1);

        Assert.Equal(0, _db.Sql<int>("SELECT COUNT(*) FROM ConceptoPago_Materias").Single());
        // Reading back 1 shows foreign key enforcement was switched on again after the links were
        // deleted.
        Assert.Equal(1, _db.Sql<int>("PRAGMA foreign_keys").Single());
    }

    [Fact]
    public void VaciarTablas_UsuariosRolesYConceptos_ResembraAdminYConceptos()
    {
        _db.Exec("INSERT INTO Cat_ConceptosPago (Clave, Descripcion, CostoBase) VALUES ('PROPIO', 'Propio', 1)");

        // After clearing, three roles return, plus one active admin with role 1 and six default
        // concepts. The custom 'PROPIO' concept is not restored.
        _svc.VaciarTablas(["Cat_Usuarios", "Cat_Roles", "Cat_ConceptosPago"], 1);

        Assert.Equal(["admin"], _db.Sql<string>("SELECT Username FROM Cat_Usuarios WHERE IdRol = 1 AND Activo = 1"));
        Assert.Equal(1, _db.Sql<int>("SELECT COUNT(*) FROM Cat_Usuarios").Single());
        Assert.Equal(3, _db.Sql<int>("SELECT COUNT(*) FROM Cat_Roles").Single());
        Assert.Equal(["CER", "COL", "EXT", "INS", "MAT", "SEG"], _db.Sql<string>("SELECT Clave FROM Cat_ConceptosPago ORDER BY Clave"));
        // Logging in with the default password proves the reseeded admin has a usable credential.
        Assert.NotNull(new AuthService(_db.Contexto, Microsoft.Extensions.Logging.Abstractions.NullLogger<AuthService>.Instance).Login("admin", "Admin123"));
    }

    [Fact]
    public void CrearYRestaurarRespaldo_DevuelveLasFilasAnteriores()
    {
        _db.Exec("INSERT INTO Alumnos (Matricula, Nombres, Apellido1) VALUES ('ANTES', 'ANA', 'LOPEZ')");
        // The apostrophe in the file name checks that a path containing a quote survives both
        // backup and restore.
        var respaldo = Path.Combine(_db.Carpeta, "respaldo O'Brien.db");
        _svc.CrearRespaldo(respaldo);
        _db.Exec("DELETE FROM Alumnos");
        _db.Exec("INSERT INTO Alumnos (Matricula, Nombres, Apellido1) VALUES ('DESPUES', 'BETO', 'RUIZ')");

        Assert.True(_svc.RestaurarRespaldo(respaldo));
        // Writing after the restore shows the context can still write. The backup's Bitacora was
        // empty, so only this event should appear.
        new BitacoraService(_db.Contexto).Registrar("RESPALDO_RESTAURADO", "BD restaurada", 1);

        // Pooling=False forces a new physical connection, so the reads come from the file as it
        // now stands.
        using var nueva = new SqliteConnection($"Data Source={_db.RutaDb};Pooling=False");
        Assert.Equal(["ANTES"], nueva.Query<string>("SELECT Matricula FROM Alumnos"));
        Assert.Equal(["RESPALDO_RESTAURADO"], nueva.Query<string>("SELECT TipoEvento FROM Bitacora"));
    }

    [Fact]
    public void RestaurarRespaldo_ArchivoInexistente_Lanza()
    {
        Assert.Throws<FileNotFoundException>(() => _svc.RestaurarRespaldo(Path.Combine(_db.Carpeta, "no.db")));
    }

    [Fact]
    public void RestaurarRespaldo_ArchivoQueNoEsBaseDeDatos_LanzaSinTocarLaActual()
    {
        var vacio = Path.Combine(_db.Carpeta, "vacio.db");
        // A zero-byte file must be rejected before the current database is replaced, which the
        // unchanged user count of 3 confirms.
        File.WriteAllBytes(vacio, []);

        Assert.Throws<InvalidDataException>(() => _svc.RestaurarRespaldo(vacio));
        Assert.Equal(3, _db.Sql<int>("SELECT COUNT(*) FROM Cat_Usuarios").Single());
    }
}
