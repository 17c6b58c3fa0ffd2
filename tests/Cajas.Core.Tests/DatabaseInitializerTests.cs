/*
 * Checks that the database initializer creates every expected table and column and seeds roles,
 * users, shifts and genders, and that running it again over an existing database changes no row
 * counts and does not rewrite the admin password hash. Both tests rely on `BaseDatosPrueba` having
 * already initialized the database when it is constructed.
 */
using Cajas.Core.Data;
using Dapper;

namespace Cajas.Core.Tests;

public class DatabaseInitializerTests
{
    /// <summary>
    /// Every table the schema must contain; the second test also reuses it to count rows before and
    /// after re-initializing.
    /// </summary>
    private static readonly string[] Tablas =
    {
        "Cat_Roles", "Cat_Usuarios", "Cat_Especialidad", "Cat_Turno", "Cat_Semestre", "Cat_Grupo",
        "Cat_ConceptosPago", "Cat_Genero", "Cat_Materias", "ConceptoPago_Materias", "Alumnos",
        "Recibos", "Detalle_Recibos", "CortesCaja", "Bitacora"
    };

    [Fact]
    public void Initialize_crea_esquema_y_datos_iniciales()
    {
        using var db = new BaseDatosPrueba();
        using var con = db.Contexto.CreateConnection();

        var tablas = con.Query<string>("SELECT name FROM sqlite_master WHERE type = 'table'").ToList();
        Assert.All(Tablas, t => Assert.Contains(t, tablas));
        var columnasCorte = con.Query<string>("SELECT name FROM pragma_table_info('CortesCaja')").ToList();
        Assert.Contains("FondoApertura", columnasCorte);
        Assert.Contains("Observaciones", columnasCorte);
        Assert.Contains("RequiereMaterias", con.Query<string>("SELECT name FROM pragma_table_info('Cat_ConceptosPago')"));
        Assert.Contains("IdSemestre", con.Query<string>("SELECT name FROM pragma_table_info('Cat_Materias')"));

        Assert.Equal(new[] { "Admin", "Supervisor", "Cajero" },
            con.Query<string>("SELECT Nombre FROM Cat_Roles ORDER BY IdRol"));

        // SQLite hands integer columns back as 64-bit values, so `IdRol` and `Activo` are read as
        // `long`.
        var usuarios = con.Query<(string Username, string PasswordHash, long IdRol, long Activo)>(
            "SELECT Username, PasswordHash, IdRol, Activo FROM Cat_Usuarios ORDER BY IdUsuario").ToList();
        Assert.Equal(new[] { "admin", "supervisor", "caja01" }, usuarios.Select(u => u.Username));
        Assert.Equal(new long[] { 1, 2, 3 }, usuarios.Select(u => u.IdRol));
        Assert.All(usuarios, u => Assert.Equal(1, u.Activo));
        // Passwords are stored as BCrypt hashes, so the seeds are checked with `Verify` rather
        // than by comparing strings.
        Assert.True(BCrypt.Net.BCrypt.Verify("Admin123", usuarios[0].PasswordHash));
        Assert.True(BCrypt.Net.BCrypt.Verify("Supervisor123", usuarios[1].PasswordHash));
        Assert.True(BCrypt.Net.BCrypt.Verify("Cajero123", usuarios[2].PasswordHash));

        Assert.Equal(new[] { "MATUTINO", "VESPERTINO", "NOCTURNO" },
            con.Query<string>("SELECT Nombre FROM Cat_Turno ORDER BY IdTurno"));
        // Ordered by key, each row is rendered as "key:name".
        Assert.Equal(new[] { "H:HOMBRE", "M:MUJER", "X:NO DEFINIDO" },
            con.Query<string>("SELECT Clave || ':' || Nombre FROM Cat_Genero ORDER BY Clave"));
    }

    [Fact]
    public void Initialize_por_segunda_vez_no_cambia_nada()
    {
        using var db = new BaseDatosPrueba();
        // Opens a fresh connection on every call and counts the rows of each table in `Tablas`.
        Dictionary<string, long> Conteos()
        {
            using var con = db.Contexto.CreateConnection();
            return Tablas.ToDictionary(t => t, t => con.QuerySingle<long>($"SELECT COUNT(*) FROM {t}"));
        }
        var antes = Conteos();
        string hashAdmin;
        using (var con = db.Contexto.CreateConnection())
            hashAdmin = con.QuerySingle<string>("SELECT PasswordHash FROM Cat_Usuarios WHERE IdUsuario = 1");

        // A second run over an already seeded database must insert nothing. Because BCrypt salts
        // every hash, reseeding the admin would change its stored hash, and that is why the hash
        // comparison below catches it.
        new DatabaseInitializer(db.Contexto).Initialize();

        Assert.Equal(antes, Conteos());
        using var con2 = db.Contexto.CreateConnection();
        Assert.Equal(hashAdmin, con2.QuerySingle<string>("SELECT PasswordHash FROM Cat_Usuarios WHERE IdUsuario = 1"));
    }
}
