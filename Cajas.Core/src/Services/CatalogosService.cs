/*
 * Reads and writes the school's lookup catalogs (specialties, shifts, semesters, groups, genders,
 * payment concepts, subjects) and the user accounts, using Dapper over connections taken from the
 * shared AppDbContext. Every method opens its own connection with a using declaration and disposes
 * it on return, so no connection or state is shared between calls and they can run in any order.
 * Most catalogs follow one pattern: a sorted list, a save that inserts when the id is 0 and
 * updates otherwise, and a delete by key. Payment concepts also keep a many-to-many link to
 * subjects, and users add duplicate-username checks, BCrypt password hashing and a last-admin
 * guard.
 */
using Cajas.Core.Data;
using Cajas.Core.Models;
using Cajas.Core.Interfaces;
using Dapper;

namespace Cajas.Core.Services
{
    public class CatalogosService : ICatalogosService
    {
        /// <summary>
        /// Only a connection factory; this service keeps no other state between calls.
        /// </summary>
        private readonly AppDbContext _context;

        public CatalogosService(AppDbContext context)
        {
            _context = context;
        }

        #region Catálogo: Especialidades
        public IEnumerable<Especialidad> ObtenerEspecialidades()
        {
            using var con = _context.CreateConnection();
            // Dapper buffers Query results by default, so the rows are already in memory when the
            // connection is disposed on return.
            return con.Query<Especialidad>("SELECT * FROM Cat_Especialidad ORDER BY Nombre");
        }

        public void GuardarEspecialidad(Especialidad item)
        {
            using var con = _context.CreateConnection();
            // An id of 0 marks a new row and lets the database assign the key; any other id
            // updates that row, and an id that matches nothing updates zero rows without error.
            if (item.IdEspecialidad == 0)
                con.Execute("INSERT INTO Cat_Especialidad (Nombre) VALUES (@Nombre)", item);
            else
                con.Execute("UPDATE Cat_Especialidad SET Nombre = @Nombre WHERE IdEspecialidad = @IdEspecialidad", item);
        }

        public void EliminarEspecialidad(int id)
        {
            using var con = _context.CreateConnection();
            // Deleting an id that does not exist affects no rows and raises nothing.
            con.Execute("DELETE FROM Cat_Especialidad WHERE IdEspecialidad = @Id", new { Id = id });
        }
        #endregion

        #region Catálogo: Turnos
        public IEnumerable<Turno> ObtenerTurnos()
        {
            using var con = _context.CreateConnection();
            return con.Query<Turno>("SELECT * FROM Cat_Turno ORDER BY Nombre");
        }

        public void GuardarTurno(Turno item)
        {
            using var con = _context.CreateConnection();
            // Same insert-or-update rule as the other catalogs: 0 means new.
            if (item.IdTurno == 0)
                con.Execute("INSERT INTO Cat_Turno (Nombre) VALUES (@Nombre)", item);
            else
                con.Execute("UPDATE Cat_Turno SET Nombre = @Nombre WHERE IdTurno = @IdTurno", item);
        }

        public void EliminarTurno(int id)
        {
            using var con = _context.CreateConnection();
            con.Execute("DELETE FROM Cat_Turno WHERE IdTurno = @Id", new { Id = id });
        }
        #endregion

        #region Catálogo: Semestres
        public IEnumerable<Semestre> ObtenerSemestres()
        {
            using var con = _context.CreateConnection();
            return con.Query<Semestre>("SELECT * FROM Cat_Semestre ORDER BY Nombre");
        }

        public void GuardarSemestre(Semestre item)
        {
            using var con = _context.CreateConnection();
            // Same insert-or-update rule: 0 means new.
            if (item.IdSemestre == 0)
                con.Execute("INSERT INTO Cat_Semestre (Nombre) VALUES (@Nombre)", item);
            else
                con.Execute("UPDATE Cat_Semestre SET Nombre = @Nombre WHERE IdSemestre = @IdSemestre", item);
        }

        public void EliminarSemestre(int id)
        {
            using var con = _context.CreateConnection();
            con.Execute("DELETE FROM Cat_Semestre WHERE IdSemestre = @Id", new { Id = id });
        }
        #endregion

        #region Catálogo: Grupos
        public IEnumerable<Grupo> ObtenerGrupos()
        {
            using var con = _context.CreateConnection();
            return con.Query<Grupo>("SELECT * FROM Cat_Grupo ORDER BY Nombre");
        }

        public void GuardarGrupo(Grupo item)
        {
            using var con = _context.CreateConnection();
            // Same insert-or-update rule: 0 means new.
            if (item.IdGrupo == 0)
                con.Execute("INSERT INTO Cat_Grupo (Nombre) VALUES (@Nombre)", item);
            else
                con.Execute("UPDATE Cat_Grupo SET Nombre = @Nombre WHERE IdGrupo = @IdGrupo", item);
        }

        public void EliminarGrupo(int id)
        {
            using var con = _context.CreateConnection();
            con.Execute("DELETE FROM Cat_Grupo WHERE IdGrupo = @Id", new { Id = id });
        }
        #endregion

        #region Catálogo: Género
        public IEnumerable<Genero> ObtenerGeneros()
        {
            using var con = _context.CreateConnection();
            // Genders are keyed by the text Clave rather than a numeric id, so they sort by that
            // key.
            return con.Query<Genero>("SELECT * FROM Cat_Genero ORDER BY Clave");
        }

        public void GuardarGenero(Genero item)
        {
            using var con = _context.CreateConnection();
            // The save is an upsert on Clave: the count decides between insert and update. For
            // example, saving Clave "M" with a new Nombre renames the existing "M" row, while
            // saving Clave "X" when it is absent adds a row. A Clave cannot be renamed through
            // this method; a changed Clave becomes a new row and the old one stays.
            if (con.QuerySingle<int>("SELECT COUNT(*) FROM Cat_Genero WHERE Clave = @Clave",
                    new { item.Clave }) == 0)
            {
                con.Execute("INSERT INTO Cat_Genero (Clave, Nombre) VALUES (@Clave, @Nombre)", item);
            }
            else
            {
                con.Execute("UPDATE Cat_Genero SET Nombre = @Nombre WHERE Clave = @Clave", item);
            }
        }

        public void EliminarGenero(string clave)
        {
            using var con = _context.CreateConnection();
            // Deletes by Clave; an unknown Clave removes nothing.
            con.Execute("DELETE FROM Cat_Genero WHERE Clave = @Clave", new { Clave = clave });
        }
        #endregion

        #region Catálogo: Conceptos de pago

        public IEnumerable<ConceptoPago> ObtenerConceptosPago()
        {
            using var con = _context.CreateConnection();
            // Returns concepts without their subject lists; use ObtenerConceptosPagoConMaterias
            // when Materias must be filled.
            return con.Query<ConceptoPago>(
                "SELECT IdConcepto, Clave, Descripcion, CostoBase, AplicaIVA, RequiereMaterias FROM Cat_ConceptosPago ORDER BY Clave");
        }

        /// <summary>
        /// Carga todos los conceptos en 2 queries y los ensambla en memoria.
        /// </summary>
        public IEnumerable<ConceptoPago> ObtenerConceptosPagoConMaterias()
        {
            using var con = _context.CreateConnection();

            var conceptos = con.Query<ConceptoPago>(
                "SELECT IdConcepto, Clave, Descripcion, CostoBase, AplicaIVA, RequiereMaterias FROM Cat_ConceptosPago ORDER BY Clave")
                .ToList();

            // All links are fetched in one query and kept in subject-name order, so the
            // per-concept filter below preserves that order.
            var todasRelaciones = con.Query<ConceptoMateriaRow>(@"
            SELECT cm.IdConcepto, m.IdMateria, m.Clave, m.Nombre
            FROM ConceptoPago_Materias cm
            JOIN Cat_Materias m ON cm.IdMateria = m.IdMateria
            ORDER BY m.Nombre")
                .ToList();

            // Each concept gets a new list built from the matching link rows, and a concept with
            // no links gets an empty list rather than null. Example: rows (5, Algebra), (7,
            // Biology), (5, Calculus) give concept 5 the list [Algebra, Calculus] and concept 7
            // [Biology]. The filter scans every link row once per concept.
            foreach (var concepto in conceptos)
            {
                concepto.Materias = todasRelaciones
                    .Where(r => r.IdConcepto == concepto.IdConcepto)
                    .Select(r => new Materia { IdMateria = r.IdMateria, Clave = r.Clave, Nombre = r.Nombre })
                    .ToList();
            }

            return conceptos;
        }

        public IEnumerable<Materia> ObtenerMateriasPorConcepto(int idConcepto)
        {
            // The LEFT JOIN keeps subjects whose semester is missing; their SemestreNombre comes
            // back null.
            const string sql = @"
            SELECT m.IdMateria, m.Clave, m.Nombre, m.IdSemestre,
                   s.Nombre AS SemestreNombre
            FROM ConceptoPago_Materias cm
            JOIN Cat_Materias m ON cm.IdMateria = m.IdMateria
            LEFT JOIN Cat_Semestre s ON m.IdSemestre = s.IdSemestre
            WHERE cm.IdConcepto = @IdConcepto
            ORDER BY m.Nombre";
            using var con = _context.CreateConnection();
            return con.Query<Materia>(sql, new { IdConcepto = idConcepto });
        }

        /// <summary>
        /// Saves the concept and, when asked, replaces its subject links, all inside one
        /// transaction so a failure leaves neither half applied.
        /// </summary>
        public void GuardarConceptoPago(ConceptoPago item, IEnumerable<int>? idMaterias = null)
        {
            using var con = _context.CreateConnection();
            using var tran = con.BeginTransaction();
            try
            {
                // 1) Guardar el concepto
                if (item.IdConcepto == 0)
                {
                    // last_insert_rowid() is the SQLite key of the row just inserted; writing it
                    // back into item lets the link inserts below and the caller use the new id.
                    item.IdConcepto = con.QuerySingle<int>(@"
                    INSERT INTO Cat_ConceptosPago (Clave, Descripcion, CostoBase, AplicaIVA, RequiereMaterias)
                    VALUES (@Clave, @Descripcion, @CostoBase, @AplicaIVA, @RequiereMaterias);
                    SELECT last_insert_rowid();", item, transaction: tran);
                }
                else
                {
                    con.Execute(@"UPDATE Cat_ConceptosPago
                    SET Clave = @Clave, Descripcion = @Descripcion,
                        CostoBase = @CostoBase, AplicaIVA = @AplicaIVA,
                        RequiereMaterias = @RequiereMaterias
                    WHERE IdConcepto = @IdConcepto", item, transaction: tran);
                }

                // 2) Si se indicaron materias, actualizar la relación
                if (idMaterias != null)
                {
                    // Links are replaced wholesale: every old link is deleted and the given set is
                    // inserted.
                    con.Execute(
                        "DELETE FROM ConceptoPago_Materias WHERE IdConcepto = @Id",
                        new { Id = item.IdConcepto }, transaction: tran);

                    foreach (var idMateria in idMaterias)
                    {
                        // INSERT OR IGNORE skips any row that breaks a table constraint instead of
                        // failing, so a repeated pair in idMaterias, if the table keys on it, does
                        // not abort the transaction.
                        con.Execute(
                            "INSERT OR IGNORE INTO ConceptoPago_Materias (IdConcepto, IdMateria) VALUES (@C, @M)",
                            new { C = item.IdConcepto, M = idMateria }, transaction: tran);
                    }
                }

                // Both the concept write and the link rewrite become visible only here; any
                // exception reaches the catch, which rolls back and rethrows the original error to
                // the caller.
                tran.Commit();
            }
            catch { tran.Rollback(); throw; }
        }

        public void EliminarConceptoPago(int id)
        {
            using var con = _context.CreateConnection();
            // Only the concept row is deleted here; what happens to its links depends on the
            // database schema.
            con.Execute("DELETE FROM Cat_ConceptosPago WHERE IdConcepto = @Id", new { Id = id });
        }

        #endregion

        #region Catálogo: Materias

        public IEnumerable<Materia> ObtenerMaterias()
        {
            // Subjects are ordered by semester name and then subject name; subjects with no
            // semester have a null SemestreNombre, which SQLite sorts first in ascending order.
            const string sql = @"
            SELECT m.IdMateria, m.Clave, m.Nombre, m.IdSemestre,
                   s.Nombre AS SemestreNombre
            FROM Cat_Materias m
            LEFT JOIN Cat_Semestre s ON m.IdSemestre = s.IdSemestre
            ORDER BY s.Nombre, m.Nombre";
            using var con = _context.CreateConnection();
            return con.Query<Materia>(sql);
        }

        public IEnumerable<Materia> ObtenerMateriasPorSemestre(int idSemestre)
        {
            // Filtering on m.IdSemestre means only subjects assigned to the given semester are
            // returned, so the LEFT JOIN always finds a semester name unless the semester row is
            // gone.
            const string sql = @"
            SELECT m.IdMateria, m.Clave, m.Nombre, m.IdSemestre,
                   s.Nombre AS SemestreNombre
            FROM Cat_Materias m
            LEFT JOIN Cat_Semestre s ON m.IdSemestre = s.IdSemestre
            WHERE m.IdSemestre = @IdSemestre
            ORDER BY m.Nombre";
            using var con = _context.CreateConnection();
            return con.Query<Materia>(sql, new { IdSemestre = idSemestre });
        }

        public void GuardarMateria(Materia item)
        {
            using var con = _context.CreateConnection();
            // Unlike the simple catalogs, the update also rewrites Clave and IdSemestre, so the
            // caller must send the full row.
            if (item.IdMateria == 0)
                con.Execute(
                    "INSERT INTO Cat_Materias (Clave, Nombre, IdSemestre) VALUES (@Clave, @Nombre, @IdSemestre)",
                    item);
            else
                con.Execute(
                    "UPDATE Cat_Materias SET Clave = @Clave, Nombre = @Nombre, IdSemestre = @IdSemestre WHERE IdMateria = @IdMateria",
                    item);
        }

        public void EliminarMateria(int id)
        {
            using var con = _context.CreateConnection();
            con.Execute("DELETE FROM Cat_Materias WHERE IdMateria = @Id", new { Id = id });
        }

        #endregion

        #region Usuarios

        /// <summary>
        /// Flat shape of one concept-subject join row; it carries the owning IdConcepto next to the
        /// subject fields so the rows can be grouped per concept in memory.
        /// </summary>
        private sealed class ConceptoMateriaRow
        {
            public int IdConcepto { get; set; }
            public int IdMateria { get; set; }
            public string Clave { get; set; } = string.Empty;
            public string Nombre { get; set; } = string.Empty;
        }

        public IEnumerable<Rol> ObtenerRoles()
        {
            using var con = _context.CreateConnection();
            // Roles come back in id order rather than by name.
            return con.Query<Rol>("SELECT * FROM Cat_Roles ORDER BY IdRol");
        }

        public IEnumerable<Usuario> ObtenerUsuarios()
        {
            // The inner join drops any user whose IdRol has no row in Cat_Roles. PasswordHash is
            // part of the result.
            const string sql = @"
            SELECT u.IdUsuario, u.Nombre, u.Username, u.PasswordHash, u.IdRol, u.Activo,
                   r.Nombre AS RolNombre
            FROM Cat_Usuarios u
            JOIN Cat_Roles r ON u.IdRol = r.IdRol
            ORDER BY u.Nombre";
            using var con = _context.CreateConnection();
            return con.Query<Usuario>(sql);
        }

        public void CrearUsuario(Usuario usuario, string password)
        {
            // A null, empty or whitespace-only password is rejected before any connection is
            // opened.
            if (string.IsNullOrWhiteSpace(password))
                throw new ArgumentException("La contraseña no puede estar vacía.");

            using var con = _context.CreateConnection();

            // Verificar duplicado de username
            var existe = con.QuerySingle<int>(
                "SELECT COUNT(*) FROM Cat_Usuarios WHERE Username = @Username",
                new { Username = usuario.Username });
            if (existe > 0)
                throw new InvalidOperationException($"El nombre de usuario '{usuario.Username}' ya existe.");

            // BCrypt produces a salted hash, so the same password gives a different stored value
            // each time; only the hash is written.
            var hash = BCrypt.Net.BCrypt.HashPassword(password);
            // The caller's IdUsuario is ignored; the database assigns the new key.
            con.Execute(@"
            INSERT INTO Cat_Usuarios (Nombre, Username, PasswordHash, IdRol, Activo)
            VALUES (@Nombre, @Username, @Hash, @IdRol, @Activo)",
                new { usuario.Nombre, usuario.Username, Hash = hash, usuario.IdRol, usuario.Activo });
        }

        public void ActualizarUsuario(Usuario usuario, string? nuevoPassword = null)
        {
            using var con = _context.CreateConnection();

            // Verificar que el username no lo use otro usuario
            var existe = con.QuerySingle<int>(
                "SELECT COUNT(*) FROM Cat_Usuarios WHERE Username = @Username AND IdUsuario <> @IdUsuario",
                new { usuario.Username, usuario.IdUsuario });
            if (existe > 0)
                throw new InvalidOperationException($"El nombre de usuario '{usuario.Username}' ya está en uso.");

            // A null or blank new password keeps the stored hash; only a non-blank value is hashed
            // and replaces it.
            if (!string.IsNullOrWhiteSpace(nuevoPassword))
            {
                var hash = BCrypt.Net.BCrypt.HashPassword(nuevoPassword);
                con.Execute(@"
                UPDATE Cat_Usuarios
                SET Nombre = @Nombre, Username = @Username, PasswordHash = @Hash, IdRol = @IdRol, Activo = @Activo
                WHERE IdUsuario = @IdUsuario",
                    new { usuario.Nombre, usuario.Username, Hash = hash, usuario.IdRol, usuario.Activo, usuario.IdUsuario });
            }
            else
            {
                // This branch leaves PasswordHash out of the SET list, so the current password
                // keeps working.
                con.Execute(@"
                UPDATE Cat_Usuarios
                SET Nombre = @Nombre, Username = @Username, IdRol = @IdRol, Activo = @Activo
                WHERE IdUsuario = @IdUsuario",
                    new { usuario.Nombre, usuario.Username, usuario.IdRol, usuario.Activo, usuario.IdUsuario });
            }
        }

        public void EliminarUsuario(int idUsuario)
        {
            using var con = _context.CreateConnection();

            // Protección: no se puede eliminar al único admin activo
            var usuario = con.QueryFirstOrDefault<Usuario>(
                "SELECT * FROM Cat_Usuarios WHERE IdUsuario = @Id", new { Id = idUsuario });
            if (usuario == null)
                throw new InvalidOperationException("Usuario no encontrado.");

            // Role id 1 is treated as Administrator; only an active administrator triggers the
            // count below.
            if (usuario.IdRol == 1 && usuario.Activo == 1) // Administrador
            {
                // The count includes the user being deleted. Example: with two active admins the
                // count is 2 and the delete goes ahead; with one it is 1 and the call throws.
                var admins = con.QuerySingle<int>(
                    "SELECT COUNT(*) FROM Cat_Usuarios WHERE IdRol = 1 AND Activo = 1");
                if (admins <= 1)
                    throw new InvalidOperationException(
                        "No se puede eliminar al único Administrador activo del sistema. " +
                        "Crea otro usuario Admin antes de eliminar éste.");
            }

            // Inactive admins and users in other roles reach this delete with no extra check.
            con.Execute("DELETE FROM Cat_Usuarios WHERE IdUsuario = @Id", new { Id = idUsuario });
        }

        #endregion
    }
}
