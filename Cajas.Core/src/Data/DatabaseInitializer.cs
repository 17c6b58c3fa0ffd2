/*
 * Builds and upgrades the SQLite schema for students, payment concepts, receipts, cash cuts, the
 * event log and users, then seeds starting catalog rows and accounts. Initialize opens one
 * connection from AppDbContext and runs a single script of CREATE TABLE IF NOT EXISTS statements.
 * It then adds columns one at a time inside empty catches and finally hands the same connection to
 * Seed. Each step either skips objects that already exist or swallows the error of repeating
 * itself, so it runs against both a new file and an existing database. Seed inserts rows only when
 * its guard tables are empty.
 */
using System.Data;
using Dapper;
using BCrypt.Net;

namespace Cajas.Core.Data;

public class DatabaseInitializer
{
    /// <summary>
    /// Source of connections; each Initialize call opens its own connection and disposes it.
    /// </summary>
    private readonly AppDbContext _context;

    public DatabaseInitializer(AppDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Existing objects cause no error, so this can run at every start: tables use IF NOT EXISTS,
    /// column additions discard their duplicate errors, and seeding is guarded by row counts. The
    /// order matters, because the ALTERs need their tables and Seed needs the tables and added
    /// columns in place.
    /// </summary>
    public void Initialize()
    {
        using var conn = _context.CreateConnection();
        
        // Scripts de migración SQLite
        string sql = @"
            CREATE TABLE IF NOT EXISTS Cat_Roles (
                IdRol INTEGER PRIMARY KEY AUTOINCREMENT,
                Nombre TEXT NOT NULL UNIQUE
            );

            CREATE TABLE IF NOT EXISTS Cat_Usuarios (
                IdUsuario INTEGER PRIMARY KEY AUTOINCREMENT,
                Nombre TEXT NOT NULL,
                Username TEXT NOT NULL UNIQUE,
                PasswordHash TEXT NOT NULL,
                IdRol INTEGER NOT NULL,
                Activo INTEGER NOT NULL DEFAULT 1,
                FOREIGN KEY (IdRol) REFERENCES Cat_Roles(IdRol)
            );

            CREATE TABLE IF NOT EXISTS Cat_Especialidad (
                IdEspecialidad INTEGER PRIMARY KEY AUTOINCREMENT,
                Nombre TEXT NOT NULL UNIQUE
            );

            CREATE TABLE IF NOT EXISTS Cat_Turno (
                IdTurno INTEGER PRIMARY KEY AUTOINCREMENT,
                Nombre TEXT NOT NULL UNIQUE
            );

            CREATE TABLE IF NOT EXISTS Cat_Semestre (
                IdSemestre INTEGER PRIMARY KEY AUTOINCREMENT,
                Nombre TEXT NOT NULL UNIQUE
            );

            CREATE TABLE IF NOT EXISTS Cat_Grupo (
                IdGrupo INTEGER PRIMARY KEY AUTOINCREMENT,
                Nombre TEXT NOT NULL UNIQUE
            );

            CREATE TABLE IF NOT EXISTS Cat_ConceptosPago (
                IdConcepto INTEGER PRIMARY KEY AUTOINCREMENT,
                Clave TEXT NOT NULL UNIQUE,
                Descripcion TEXT NOT NULL,
                CostoBase REAL NOT NULL,
                AplicaIVA INTEGER NOT NULL DEFAULT 0
            );

            CREATE TABLE IF NOT EXISTS Cat_Genero (
                Clave TEXT PRIMARY KEY,
                Nombre TEXT NOT NULL
            );

            CREATE TABLE IF NOT EXISTS Cat_Materias (
                IdMateria INTEGER PRIMARY KEY AUTOINCREMENT,
                Clave     TEXT NOT NULL UNIQUE,
                Nombre    TEXT NOT NULL UNIQUE,
                IdSemestre INTEGER REFERENCES Cat_Semestre(IdSemestre)
            );

            CREATE TABLE IF NOT EXISTS ConceptoPago_Materias (
                IdConcepto INTEGER NOT NULL,
                IdMateria  INTEGER NOT NULL,
                PRIMARY KEY (IdConcepto, IdMateria),
                FOREIGN KEY (IdConcepto) REFERENCES Cat_ConceptosPago(IdConcepto) ON DELETE CASCADE,
                FOREIGN KEY (IdMateria)  REFERENCES Cat_Materias(IdMateria)       ON DELETE CASCADE
            );

            CREATE TABLE IF NOT EXISTS Alumnos (
                IdAlumno INTEGER PRIMARY KEY AUTOINCREMENT,
                Matricula TEXT NOT NULL UNIQUE,
                Nombres TEXT NOT NULL,
                Apellido1 TEXT NOT NULL,
                Apellido2 TEXT,
                Genero TEXT,
                FechaNacimiento TEXT,
                CURP TEXT,
                IdEspecialidad INTEGER,
                IdTurno INTEGER,
                IdSemestre INTEGER,
                IdGrupo INTEGER,
                Estatus TEXT NOT NULL DEFAULT 'Inscrito',
                FechaCreacion TEXT NOT NULL DEFAULT (datetime('now','localtime')),
                UsuarioCreacionId INTEGER,
                FechaModificacion TEXT,
                UsuarioModificacionId INTEGER,
                Activo INTEGER NOT NULL DEFAULT 1,
                FOREIGN KEY (IdEspecialidad) REFERENCES Cat_Especialidad(IdEspecialidad),
                FOREIGN KEY (IdTurno) REFERENCES Cat_Turno(IdTurno),
                FOREIGN KEY (IdSemestre) REFERENCES Cat_Semestre(IdSemestre),
                FOREIGN KEY (IdGrupo) REFERENCES Cat_Grupo(IdGrupo)
            );

            CREATE TABLE IF NOT EXISTS Recibos (
                IdRecibo INTEGER PRIMARY KEY AUTOINCREMENT,
                Folio TEXT NOT NULL UNIQUE,
                IdAlumno INTEGER NOT NULL,
                IdUsuario_Cajero INTEGER NOT NULL,
                FechaHora TEXT NOT NULL DEFAULT (datetime('now','localtime')),
                Total REAL NOT NULL,
                Estatus TEXT NOT NULL DEFAULT 'Pagado',
                FechaCreacion TEXT NOT NULL DEFAULT (datetime('now','localtime')),
                UsuarioCreacionId INTEGER NOT NULL,
                FechaModificacion TEXT,
                UsuarioModificacionId INTEGER,
                Activo INTEGER NOT NULL DEFAULT 1,
                FOREIGN KEY (IdAlumno) REFERENCES Alumnos(IdAlumno),
                FOREIGN KEY (IdUsuario_Cajero) REFERENCES Cat_Usuarios(IdUsuario)
            );

            CREATE TABLE IF NOT EXISTS Detalle_Recibos (
                IdDetalle INTEGER PRIMARY KEY AUTOINCREMENT,
                IdRecibo INTEGER NOT NULL,
                IdConcepto INTEGER NOT NULL,
                Cantidad INTEGER NOT NULL DEFAULT 1,
                CostoUnitario REAL NOT NULL,
                Subtotal REAL NOT NULL,
                Notas TEXT,
                FOREIGN KEY (IdRecibo) REFERENCES Recibos(IdRecibo),
                FOREIGN KEY (IdConcepto) REFERENCES Cat_ConceptosPago(IdConcepto)
            );

            CREATE TABLE IF NOT EXISTS CortesCaja (
                IdCorte INTEGER PRIMARY KEY AUTOINCREMENT,
                IdUsuario_Cajero INTEGER NOT NULL,
                FechaInicio TEXT NOT NULL,
                FechaCorte TEXT,
                MontoCalculado REAL,
                MontoDeclarado REAL,
                Diferencia REAL,
                Estatus TEXT NOT NULL DEFAULT 'Abierto',
                FondoApertura REAL,
                Observaciones TEXT,
                FOREIGN KEY (IdUsuario_Cajero) REFERENCES Cat_Usuarios(IdUsuario)
            );

            CREATE TABLE IF NOT EXISTS Bitacora (
                IdBitacora INTEGER PRIMARY KEY AUTOINCREMENT,
                TipoEvento TEXT NOT NULL,
                Descripcion TEXT NOT NULL,
                IdUsuario INTEGER NOT NULL,
                FechaHora TEXT NOT NULL DEFAULT (datetime('now','localtime')),
                DatosAdicionales TEXT,
                FOREIGN KEY (IdUsuario) REFERENCES Cat_Usuarios(IdUsuario)
            );

        ";
        
        // Microsoft.Data.Sqlite runs every statement of the script in order in this one call,
        // without a transaction, so a failing statement stops the rest and leaves earlier tables
        // created. Date columns are TEXT filled by datetime('now','localtime'), so they hold local
        // time rather than UTC. The composite key of ConceptoPago_Materias stops the same concept
        // and subject pair from being stored twice.
        conn.Execute(sql);

        // Notar que para SQLite ALTER TABLE es limitado, lo ejecutamos en un try si falla ignoramos
        try { conn.Execute("ALTER TABLE CortesCaja ADD COLUMN FondoApertura REAL"); } catch {}
        // On a database made by the script above, both CortesCaja columns already exist, so these
        // ALTERs raise duplicate-column errors that the empty catch discards. Any other error is
        // discarded the same way.
        try { conn.Execute("ALTER TABLE CortesCaja ADD COLUMN Observaciones TEXT"); } catch {}
        // RequiereMaterias is not in the CREATE TABLE, so this ALTER adds it on new and older
        // databases alike. SQLite needs a default when it adds a NOT NULL column, and existing
        // concepts get 0.
        try { conn.Execute("ALTER TABLE Cat_ConceptosPago ADD COLUMN RequiereMaterias INTEGER NOT NULL DEFAULT 0"); } catch {}
        try { conn.Execute(@"
            CREATE TABLE IF NOT EXISTS Cat_Materias (
                IdMateria INTEGER PRIMARY KEY AUTOINCREMENT,
                Clave     TEXT NOT NULL UNIQUE,
                Nombre    TEXT NOT NULL UNIQUE
            );"); } catch {}
        try { conn.Execute(@"
            CREATE TABLE IF NOT EXISTS ConceptoPago_Materias (
                IdConcepto INTEGER NOT NULL,
                IdMateria  INTEGER NOT NULL,
                PRIMARY KEY (IdConcepto, IdMateria),
                FOREIGN KEY (IdConcepto) REFERENCES Cat_ConceptosPago(IdConcepto) ON DELETE CASCADE,
                FOREIGN KEY (IdMateria)  REFERENCES Cat_Materias(IdMateria)       ON DELETE CASCADE
            );"); } catch {}
        // Adds the nullable IdSemestre link to Cat_Materias tables that lack it; where the column
        // already exists, the error is discarded.
        try { conn.Execute("ALTER TABLE Cat_Materias ADD COLUMN IdSemestre INTEGER REFERENCES Cat_Semestre(IdSemestre)"); } catch {}
        // The same pattern adds CURP to older Alumnos tables.
        try { conn.Execute("ALTER TABLE Alumnos ADD COLUMN CURP TEXT"); } catch {}

        // Seed Data
        Seed(conn);
    }

    /// <summary>
    /// Works on the caller's open connection. Each group of inserts runs only when its guard
    /// COUNT(*) returns 0, so a later run adds nothing to tables that are already populated.
    /// </summary>
    private void Seed(IDbConnection conn)
    {
        if (conn.QuerySingle<int>("SELECT COUNT(*) FROM Cat_Genero") == 0)
        {
            // Genero is keyed by its text Clave, here H, M and X.
            conn.Execute(@"INSERT INTO Cat_Genero (Clave, Nombre) VALUES ('H', 'HOMBRE'), ('M', 'MUJER'), ('X', 'NO DEFINIDO')");
        }

        // Turnos, roles and users are seeded only when Cat_Roles is empty, so a database that has
        // roles but no turnos gets no turnos here.
        if (conn.QuerySingle<int>(@"SELECT COUNT(*) FROM Cat_Roles") == 0)
        {
            if (conn.QuerySingle<int>(@"SELECT COUNT(*) FROM Cat_Turno") == 0)
            {
                conn.Execute(@"INSERT INTO Cat_Turno (Nombre) VALUES ('MATUTINO'), ('VESPERTINO'), ('NOCTURNO')");
            }

            // Crear Roles
            conn.Execute(@"INSERT OR IGNORE INTO Cat_Roles (IdRol, Nombre) VALUES (1, 'Admin')");
            // The fixed IdRol values 1 to 3 let the user inserts below refer to these roles.
            // INSERT OR IGNORE skips a row whose id or Nombre already exists instead of throwing.
            conn.Execute(@"INSERT OR IGNORE INTO Cat_Roles (IdRol, Nombre) VALUES (2, 'Supervisor')");
            conn.Execute(@"INSERT OR IGNORE INTO Cat_Roles (IdRol, Nombre) VALUES (3, 'Cajero')");

            // Hashes generados con BCrypt para seguridad
            string adminHash = BCrypt.Net.BCrypt.HashPassword("Admin123");
            // BCrypt.HashPassword draws a new random salt on each call, so each seeded database
            // stores different hash strings.
            string supHash = BCrypt.Net.BCrypt.HashPassword("Supervisor123");
            string cajHash = BCrypt.Net.BCrypt.HashPassword("Cajero123");

            // Each user gets a fixed IdUsuario, the IdRol of the matching role and Activo 1.
            // Dapper binds the hash from the anonymous object, and OR IGNORE skips the row if its
            // id or Username is taken.
            conn.Execute(@"INSERT OR IGNORE INTO Cat_Usuarios (IdUsuario, Nombre, Username, PasswordHash, IdRol, Activo)
                VALUES (1, 'Administrador', 'admin', @AdminHash, 1, 1)", new { AdminHash = adminHash });
            conn.Execute(@"INSERT OR IGNORE INTO Cat_Usuarios (IdUsuario, Nombre, Username, PasswordHash, IdRol, Activo)
                VALUES (2, 'Supervisor', 'supervisor', @SupHash, 2, 1)", new { SupHash = supHash });
            conn.Execute(@"INSERT OR IGNORE INTO Cat_Usuarios (IdUsuario, Nombre, Username, PasswordHash, IdRol, Activo)
                VALUES (3, 'Caja Principal', 'caja01', @CajHash, 3, 1)", new { CajHash = cajHash });
        }
    }

}
