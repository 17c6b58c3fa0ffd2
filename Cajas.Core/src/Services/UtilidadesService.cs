/*
 * Maintains the SQLite database: per-table row counts, checks on whether a table may be emptied,
 * bulk emptying, backup and restore. A static metadata list maps each known table to the tables
 * whose rows refer to it, and EvaluarBloqueo judges blocks from it for both the listing and the
 * emptying path. VaciarTablas checks every requested table before deleting anything, deletes in a
 * fixed child-first order inside one transaction, then reseeds an admin user and default concepts
 * when missing. Backup copies the live database with VACUUM INTO; restore checks the source,
 * flushes and closes connections, then overwrites the file.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using BCrypt.Net;
using Cajas.Core.Data;
using Cajas.Core.Interfaces;
using Cajas.Core.Options;
using Dapper;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Options;

namespace Cajas.Core.Services;

public class UtilidadesService : IUtilidadesService
{
    /// <summary>
    /// Each method that touches the database creates its own connection from this and disposes it
    /// before returning.
    /// </summary>
    private readonly AppDbContext _context;
    /// <summary>
    /// Used only to derive the database file path; queries go through _context.
    /// </summary>
    private readonly string _connectionString;

    public UtilidadesService(
        AppDbContext context,
        IOptions<ConnectionStrings> options)
    {
        _context = context;
        _connectionString = options.Value.DefaultConnection;
    }

    public string ObtenerRutaBaseDatos()
    {
        // A relative Data Source such as cajas.db is resolved against the process's current
        // directory, so the result depends on where the app was started.
        var builder = new SqliteConnectionStringBuilder(_connectionString);

        return Path.GetFullPath(builder.DataSource);
    }

    // ──────────────────────────────────────────────────────────────────────
    // Metadatos de tablas
    // Lista maestra: nombre interno, alias legible, categoria, descripcion,
    // tablas que la referencian (bloqueo de vaciado) y tablas que referencia.
    // ──────────────────────────────────────────────────────────────────────
    private static readonly (string Name, string Alias, string Category,
                              string Description, string[] ReferencedBy,
                              string[] References)[] TableMeta =
    [
        ("Cat_Roles",
         "Roles",
         "Catálogo",
         "Roles del sistema (Admin, Supervisor, Cajero)",
         ["Cat_Usuarios"],
         []),

        ("Cat_Especialidad",
         "Especialidades",
         "Catálogo",
         "Especialidades académicas de los alumnos",
         ["Alumnos"],
         []),

        ("Cat_Turno",
         "Turnos",
         "Catálogo",
         "Turnos (Matutino, Vespertino, etc.)",
         ["Alumnos"],
         []),

        ("Cat_Semestre",
         "Semestres",
         "Catálogo",
         "Semestres o periodos escolares",
         ["Alumnos", "Cat_Materias"],
         []),

        ("Cat_Grupo",
         "Grupos",
         "Catálogo",
         "Grupos de alumnos",
         ["Alumnos"],
         []),

        ("Cat_ConceptosPago",
         "Conceptos de Pago",
         "Catálogo",
         "Conceptos de cobro (Inscripción, Colegiatura…)",
         ["Detalle_Recibos"],
         []),

        ("Cat_Usuarios",
         "Usuarios del Sistema",
         "Catálogo",
         "Usuarios, cajeros y administradores",
         ["Recibos", "CortesCaja", "Bitacora"],
         ["Cat_Roles"]),

        ("Alumnos",
         "Alumnos",
         "Operación",
         "Registro de alumnos inscritos",
         ["Recibos"],
         ["Cat_Especialidad", "Cat_Turno", "Cat_Semestre", "Cat_Grupo"]),

        ("Recibos",
         "Recibos",
         "Operación",
         "Recibos de pago generados",
         ["Detalle_Recibos"],
         ["Alumnos", "Cat_Usuarios"]),

        ("Detalle_Recibos",
         "Detalle de Recibos",
         "Operación",
         "Conceptos incluidos en cada recibo",
         [],
         ["Recibos", "Cat_ConceptosPago"]),

        ("CortesCaja",
         "Cortes de Caja",
         "Operación",
         "Histórico de cortes de caja",
         [],
         ["Cat_Usuarios"]),

        ("Bitacora",
         "Bitácora de Eventos",
         "Bitácora",
         "Registro de auditoría del sistema",
         [],
         ["Cat_Usuarios"]),
    ];

    // ──────────────────────────────────────────────────────────────────────
    // Obtener info de tablas con conteo y bloqueo
    // ──────────────────────────────────────────────────────────────────────

    public IEnumerable<TableInfo> ObtenerInfoTablas()
    {
        // One connection is shared by every count and block check in the loop.
        using var conn = _context.CreateConnection();

        var resultado = new List<TableInfo>();

        // Walks TableMeta in declared order, catalogs first, so the returned list keeps that
        // order.
        foreach (var (name, alias, category, description, referencedBy, _) in TableMeta)
        {
            // A count of -1 marks a table whose count query failed, for example one not yet
            // created, so callers can tell it apart from an empty table at 0.
            var count = 0;
            try
            {
                // The table name comes from the fixed TableMeta list, since a table name cannot be
                // passed as a query parameter.
                count = conn.QuerySingle<int>($"SELECT COUNT(*) FROM {name}");
            }
            catch
            {
                // La tabla podria no existir aun; se omite el conteo.
                count = -1;
            }

            // The block check runs even when the count failed, because it looks only at the
            // referencing tables.
            var (seguro, motivo) = EvaluarBloqueo(conn, name, referencedBy);

            // Positional arguments: name, alias, category, description, count, whether emptying is
            // allowed, and the block reason, empty when allowed.
            resultado.Add(new TableInfo(
                name, alias, category, description, count, seguro, motivo));
        }

        return resultado;
    }
    /// <summary>
    /// Checks one table by exact, case-sensitive name, unlike VaciarTablas, which ignores case;
    /// returns (true, "") when no referencing table has rows.
    /// </summary>
    public (bool ok, string mensaje) ValidarVaciado(string tableName)
    {
        using var conn = _context.CreateConnection();

        // FirstOrDefault on a tuple array returns the default tuple when nothing matches, with
        // every string and array element null.
        var (name, alias, category, description, referencedBy, references) =
            TableMeta.FirstOrDefault(t => t.Name == tableName);

        // Every TableMeta entry has non-null values, empty arrays included, so all six fields
        // being null can only mean an unknown name.
        if (name is null && alias is null && category is null &&
            description is null && referencedBy is null && references is null)
        {
            return (false, "Tabla desconocida.");
        }

        return EvaluarBloqueo(conn, tableName, referencedBy);
    }

    /// <summary>
    /// Returns the first referencing table, in ReferencedBy order, that holds rows: for
    /// Cat_Usuarios with Recibos at 0 rows and CortesCaja at 3, the result is blocked by CortesCaja
    /// with count 3. An empty ReferencedBy gives (true, "").
    /// </summary>
    private static (bool Seguro, string Motivo) EvaluarBloqueo(
        IDbConnection conn,
        string tableName,
        string[] referencedBy)
    {
        foreach (var refTable in referencedBy)
        {
            try
            {
                // Counts every row of the referencing table, not only rows pointing at this one,
                // so any row there blocks.
                var count = conn.QuerySingle<int>(
                    $"SELECT COUNT(*) FROM {refTable}");

                if (count > 0)
                {
                    return (
                        false,
                        $"Bloqueado: la tabla '{refTable}' tiene {count} " +
                        $"registro(s) que hacen referencia a esta.");
                }
            }
            catch
            {
                // La tabla referenciadora puede no existir; se ignora.
            }
        }

        // Reached when every referencing table is empty or its count query failed.
        return (true, string.Empty);
    }

    // ──────────────────────────────────────────────────────────────────────
    // Vaciar tablas
    // ──────────────────────────────────────────────────────────────────────

    public void VaciarTablas(IEnumerable<string> tableNames, int idUsuarioAdmin)
    {
        // Orden seguro de eliminacion (hijos antes que padres).
        var ordenSeguro = new[]
        {
            "Bitacora",
            "CortesCaja",
            "Detalle_Recibos",
            "Recibos",
            "Alumnos",
            "Cat_ConceptosPago",
            "Cat_Grupo",
            "Cat_Semestre",
            "Cat_Turno",
            "Cat_Especialidad",
            "Cat_Usuarios",
            "Cat_Roles",
        };

        // Case-insensitive, so "alumnos" and "Alumnos" name the same table and duplicates
        // collapse; deletion later uses the spelling in ordenSeguro.
        var toDelete = tableNames.ToHashSet(StringComparer.OrdinalIgnoreCase);

        using var conn = _context.CreateConnection();

        // All requested tables are checked before any row is deleted, so one blocked table throws
        // with the database unchanged.
        foreach (var tableName in toDelete)
        {
            // Names absent from TableMeta yield the default tuple and are skipped; ordenSeguro
            // holds the same twelve names, so they are never deleted either.
            var (name, alias, category, description, referencedBy, references) =
                TableMeta.FirstOrDefault(
                    t => t.Name.Equals(tableName, StringComparison.OrdinalIgnoreCase));

            if (name is null && alias is null && category is null &&
                description is null && referencedBy is null && references is null)
                continue;

            var (seguro, motivo) = EvaluarBloqueo(conn, tableName, referencedBy);

            if (!seguro)
            {
                // Permitir solo si todas las tablas referenciadoras tambien se
                // estan borrando en esta misma operacion.
                var todasEnEliminacion = referencedBy
                    .All(r => toDelete.Contains(r));

                // Example: Recibos alone while Detalle_Recibos has rows throws; Recibos plus
                // Detalle_Recibos passes, and ordenSeguro deletes the child first. Every
                // ReferencedBy table must be requested, even an empty one.
                if (!todasEnEliminacion)
                    throw new InvalidOperationException(
                        $"No se puede vaciar '{alias}': {motivo}");
            }
        }

        // All deletes commit together or not at all. Foreign keys are switched off while deleting;
        // SQLite ignores that pragma inside a transaction, so it is set around it. ordenSeguro
        // still removes children before parents, and the schema's ON DELETE CASCADE, which does not
        // run while the keys are off, is done by hand.
        conn.Execute("PRAGMA foreign_keys = OFF;");
        // Begun after foreign keys are off; every DELETE below runs inside it.
        using var tx = conn.BeginTransaction();

        try
        {

            // Iterating ordenSeguro rather than the request fixes the order however the caller
            // listed the tables.
            foreach (var tabla in ordenSeguro)
            {
                if (!toDelete.Contains(tabla))
                    continue;

                // ConceptoPago_Materias has no TableMeta entry and cannot be requested alone; it
                // is emptied in full before its parent.
                if (tabla == "Cat_ConceptosPago")
                    conn.Execute("DELETE FROM ConceptoPago_Materias", transaction: tx);

                // Only the fixed ordenSeguro names reach this statement.
                conn.Execute($"DELETE FROM {tabla}", transaction: tx);

                // Reiniciar el autoincremento de SQLite para testeos limpios.
                conn.Execute(
                    $"DELETE FROM sqlite_sequence " +
                    $"WHERE name='{tabla}'",
                    transaction: tx);
            }

            // A failure on any table before this point rolls back the deletes of all of them.
            tx.Commit();
        }
        catch
        {
            // Undoes every delete of this call, then rethrows the original exception.
            tx.Rollback();
            throw;
        }
        finally
        {
            // Runs after both commit and rollback, so keys are back on for this connection either
            // way.
            conn.Execute("PRAGMA foreign_keys = ON;");
        }

        // Garantizar que el administrador exista tras un vaciado que incluya
        // Cat_Roles y Cat_Usuarios.
        EnsureAdminExists(conn);

        // Concepts are reseeded only when requested, whereas the admin check runs after every
        // emptying and does nothing when an active admin exists.
        if (toDelete.Contains("Cat_ConceptosPago"))
            EnsureConceptosSeed(conn);
    }

    // ──────────────────────────────────────────────────────────────────────
    // Helpers post-vaciado
    // Todo el seeding se realiza mediante Dapper sobre la misma conexión.
    // ──────────────────────────────────────────────────────────────────────
    private void EnsureAdminExists(IDbConnection conn)
    {
        // Runs outside any transaction, so each insert below commits on its own.
        var rolesCount = conn.QuerySingle<int>(
            "SELECT COUNT(*) FROM Cat_Roles");

        // Roles are restored only when the table is completely empty; a partly filled table is
        // left as is, even if one of ids 1 to 3 is missing.
        if (rolesCount == 0)
        {
            // Fixed ids matter: the admin inserted below uses IdRol 1.
            conn.Execute(
                "INSERT OR IGNORE INTO Cat_Roles (IdRol, Nombre) " +
                "VALUES (1, 'Admin')");

            conn.Execute(
                "INSERT OR IGNORE INTO Cat_Roles (IdRol, Nombre) " +
                "VALUES (2, 'Supervisor')");

            conn.Execute(
                "INSERT OR IGNORE INTO Cat_Roles (IdRol, Nombre) " +
                "VALUES (3, 'Cajero')");
        }

        // Only active users with IdRol 1 count, so an inactive admin does not stop the insert
        // below.
        var adminExists = conn.QuerySingle<int>(
            "SELECT COUNT(*) FROM Cat_Usuarios WHERE IdRol = 1 AND Activo = 1");

        if (adminExists == 0)
        {
            // BCrypt generates its own salt, so the stored hash differs on each run.
            var hash = BCrypt.Net.BCrypt.HashPassword("Admin123");

            // With fixed IdUsuario 1, an existing row with that id, such as an inactive user,
            // makes the insert skip without error, leaving no admin.
            conn.Execute(
                """
                INSERT OR IGNORE INTO Cat_Usuarios (IdUsuario, Nombre, Username, PasswordHash, IdRol, Activo)
                VALUES (1, 'Administrador', 'admin', @Hash, 1, 1)
                """, new
                {
                    Hash = hash
                });
        }
    }

    /// <summary>
    /// Inserts six default concepts with ids 1 to 6, only into an empty table; AplicaIVA is 1 for
    /// two of them and 0 for the rest.
    /// </summary>
    private static void EnsureConceptosSeed(IDbConnection conn)
    {
        var conceptosCount = conn.QuerySingle<int>(
            "SELECT COUNT(*) FROM Cat_ConceptosPago");

        // Any existing concept stops the seed, so a partly filled table is never topped up.
        if (conceptosCount > 0)
            return;

        conn.Execute(
            "INSERT OR IGNORE INTO Cat_ConceptosPago (IdConcepto, Clave, Descripcion, CostoBase, AplicaIVA) " +
            "VALUES (1, 'INS', 'Inscripcion', 500.00, 0)");

        conn.Execute(
            "INSERT OR IGNORE INTO Cat_ConceptosPago (IdConcepto, Clave, Descripcion, CostoBase, AplicaIVA) " +
            "VALUES (2, 'COL', 'Colegiatura', 1200.00, 0)");

        conn.Execute(
            "INSERT OR IGNORE INTO Cat_ConceptosPago (IdConcepto, Clave, Descripcion, CostoBase, AplicaIVA) " +
            "VALUES (3, 'MAT', 'Material Didactico', 350.00, 1)");

        conn.Execute(
            "INSERT OR IGNORE INTO Cat_ConceptosPago (IdConcepto, Clave, Descripcion, CostoBase, AplicaIVA) " +
            "VALUES (4, 'SEG', 'Seguro Escolar', 150.00, 0)");

        conn.Execute(
            "INSERT OR IGNORE INTO Cat_ConceptosPago (IdConcepto, Clave, Descripcion, CostoBase, AplicaIVA) " +
            "VALUES (5, 'CER', 'Certificado', 200.00, 1)");

        conn.Execute(
            "INSERT OR IGNORE INTO Cat_ConceptosPago (IdConcepto, Clave, Descripcion, CostoBase, AplicaIVA) " +
            "VALUES (6, 'EXT', 'Examen Extraordinario', 180.00, 0)");
    }

    // ──────────────────────────────────────────────────────────────────────
    // Respaldo y Restauracion
    // ──────────────────────────────────────────────────────────────────────

    public void CrearRespaldo(string rutaDestino)
    {
        // VACUUM INTO writes a compacted copy of the live database to the target path without
        // changing the source.
        using var conn = _context.CreateConnection();
        // No se puede parametrizar la ruta destino de VACUUM INTO
        // (debe ser literal). Escapar comilla simple.
        var escapada = rutaDestino.Replace("'", "''");
        // Doubling quotes keeps the path one SQL literal: C:\r\d'a.db becomes 'C:\r\d''a.db'.
        conn.Execute($"VACUUM INTO '{escapada}'");
    }

    /// <summary>
    /// Returns true whenever it finishes; a missing file, a failed check or an I/O error from copy
    /// or delete surfaces as an exception instead.
    /// </summary>
    public bool RestaurarRespaldo(string rutaOrigen)
    {
        if (!File.Exists(rutaOrigen))
        {
            throw new FileNotFoundException("El archivo de respaldo no existe.", rutaOrigen);
        }

        // Verificar que sea una base de datos SQLite
        using (var sourceConnection = new SqliteConnection($"Data Source={rutaOrigen};Mode=ReadOnly;"))
        {
            // ReadOnly mode keeps the check from creating or changing the source file.
            sourceConnection.Open();
            // Reading sqlite_master makes SQLite read the file: a file that is not a database
            // fails, and one with no tables, such as an empty file, gives no row.
            var version = sourceConnection.QueryFirstOrDefault<string>("SELECT sqlite_version() FROM sqlite_master LIMIT 1");
            // Both null from QueryFirstOrDefault (no rows) and an empty string are rejected.
            if (string.IsNullOrEmpty(version))
            {
                throw new InvalidDataException("El archivo no es una base de datos SQLite válida.");
            }
        }

        var rutaActual = ObtenerRutaBaseDatos();
        // The write-ahead log and shared-memory files sit beside the database under these
        // suffixes.
        var rutaWal = rutaActual + "-wal";
        var rutaShm = rutaActual + "-shm";

        using (var conn = _context.CreateConnection())
        {
            // A TRUNCATE checkpoint moves committed log pages into the main file and empties the
            // log before the file is replaced.
            conn.Execute("PRAGMA wal_checkpoint(TRUNCATE)");
        }

        // The copy needs the database file not to be held open elsewhere, or File.Copy can fail,
        // so the pooled connections are closed first.
        SqliteConnection.ClearAllPools();
        // The live file is replaced in place; the source backup is left untouched.
        File.Copy(rutaOrigen, rutaActual, overwrite: true);

        // The old log and shared-memory files belong to the replaced database, so they are removed
        // to leave the restored file standing alone.
        if (File.Exists(rutaWal)) File.Delete(rutaWal);
        if (File.Exists(rutaShm)) File.Delete(rutaShm);

        return true;
    }
}
