/*
 * Queries and maintains student records in the Alumnos table with Dapper, joining catalog tables
 * so each Alumno comes back with the names of its specialty, shift, semester and group. Every
 * method opens its own connection from the shared AppDbContext and disposes it on return, so calls
 * need no set order. Deactivation is a soft delete that clears Activo: Buscar then leaves the row
 * out, while the lookups by id or matricula still return it.
 */
using System.Data;
using System.Linq;
using Dapper;
using Cajas.Core.Data;
using Cajas.Core.Models;
using Cajas.Core.Interfaces;

namespace Cajas.Core.Services;

public class AlumnoService : IAlumnoService
{
    private readonly AppDbContext _context;

    public AlumnoService(AppDbContext context)
    {
        _context = context;
    }

    public IEnumerable<Alumno> Buscar(string? matricula, string? nombre, string? apellido,
        int? especialidadId)
    {
        // The database filters only matricula and specialty. Name and surname filters run
        // afterwards in memory over the rows Dapper has already buffered, so they still work after
        // this connection is disposed.
        using var conn = _context.CreateConnection();
        
        // Fetch all matching base fields then filter in C# for global accent-insensitivity
        // Note: For really large datasets, this is slower, but safe and accurate for accents.
        
        var sql = @"SELECT a.*, e.Nombre as EspecialidadNombre, t.Nombre as TurnoNombre,
                    s.Nombre as SemestreNombre, g.Nombre as GrupoNombre
                    FROM Alumnos a
                    LEFT JOIN Cat_Especialidad e ON a.IdEspecialidad = e.IdEspecialidad
                    LEFT JOIN Cat_Turno t ON a.IdTurno = t.IdTurno
                    LEFT JOIN Cat_Semestre s ON a.IdSemestre = s.IdSemestre
                    LEFT JOIN Cat_Grupo g ON a.IdGrupo = g.IdGrupo
                    WHERE a.Activo = 1";

        var parameters = new DynamicParameters();

        // A blank or whitespace-only matricula adds no condition. Otherwise it matches as a
        // substring, so "123" finds "A1234".
        if (!string.IsNullOrWhiteSpace(matricula))
        {
            sql += " AND a.Matricula LIKE @Matricula";
            parameters.Add("Matricula", $"%{matricula}%");
        }

        if (especialidadId.HasValue)
        {
            sql += " AND a.IdEspecialidad = @EspecialidadId";
            parameters.Add("EspecialidadId", especialidadId.Value);
        }

        sql += " ORDER BY a.Apellido1, a.Apellido2, a.Nombres";

        // Dapper buffers by default, so this holds a full list. The Where clauses below are
        // deferred and rerun RemoveDiacritics each time the result is enumerated.
        var allData = conn.Query<Alumno>(sql, parameters);

        // Apply accent-insensitive filtering
        if (!string.IsNullOrWhiteSpace(nombre))
        {
            // Both sides are stripped of accents and lowered, so a search for "nunez" matches a
            // stored "Núñez".
            var cleanNombre = RemoveDiacritics(nombre).ToLower();
            allData = allData.Where(a => RemoveDiacritics(a.Nombres ?? "").ToLower().Contains(cleanNombre));
        }

        if (!string.IsNullOrWhiteSpace(apellido))
        {
            var cleanApellido = RemoveDiacritics(apellido).ToLower();
            // A match on either surname keeps the row.
            allData = allData.Where(a => 
                RemoveDiacritics(a.Apellido1 ?? "").ToLower().Contains(cleanApellido) ||
                RemoveDiacritics(a.Apellido2 ?? "").ToLower().Contains(cleanApellido)
            );
        }

        return allData;
    }

    /// <summary>
    /// FormD splits an accented letter into its base letter plus a combining mark, for example "á"
    /// into "a" and a combining acute. The marks are NonSpacingMark and are dropped. FormC then
    /// recomposes whatever remains.
    /// </summary>
    private static string RemoveDiacritics(string text)
    {
        var normalizedString = text.Normalize(System.Text.NormalizationForm.FormD);
        var stringBuilder = new System.Text.StringBuilder();

        foreach (var c in normalizedString)
        {
            var unicodeCategory = System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c);
            if (unicodeCategory != System.Globalization.UnicodeCategory.NonSpacingMark)
            {
                stringBuilder.Append(c);
            }
        }

        return stringBuilder.ToString().Normalize(System.Text.NormalizationForm.FormC);
    }

    /// <summary>
    /// Returns null when no row has this id. Inactive students are returned too, because Activo is
    /// not checked here.
    /// </summary>
    public Alumno? ObtenerPorId(int id)
    {
        using var conn = _context.CreateConnection();
        return conn.QueryFirstOrDefault<Alumno>(@"
            SELECT a.*, e.Nombre as EspecialidadNombre, t.Nombre as TurnoNombre,
                   s.Nombre as SemestreNombre, g.Nombre as GrupoNombre
            FROM Alumnos a
            LEFT JOIN Cat_Especialidad e ON a.IdEspecialidad = e.IdEspecialidad
            LEFT JOIN Cat_Turno t ON a.IdTurno = t.IdTurno
            LEFT JOIN Cat_Semestre s ON a.IdSemestre = s.IdSemestre
            LEFT JOIN Cat_Grupo g ON a.IdGrupo = g.IdGrupo
            WHERE a.IdAlumno = @Id", new { Id = id });
    }

    /// <summary>
    /// Exact match on Matricula, with no Activo check. Returns null when nothing matches, or the
    /// first row if several share the value.
    /// </summary>
    public Alumno? ObtenerPorMatricula(string matricula)
    {
        using var conn = _context.CreateConnection();
        return conn.QueryFirstOrDefault<Alumno>(@"
            SELECT a.*, e.Nombre as EspecialidadNombre, t.Nombre as TurnoNombre,
                   s.Nombre as SemestreNombre, g.Nombre as GrupoNombre
            FROM Alumnos a
            LEFT JOIN Cat_Especialidad e ON a.IdEspecialidad = e.IdEspecialidad
            LEFT JOIN Cat_Turno t ON a.IdTurno = t.IdTurno
            LEFT JOIN Cat_Semestre s ON a.IdSemestre = s.IdSemestre
            LEFT JOIN Cat_Grupo g ON a.IdGrupo = g.IdGrupo
            WHERE a.Matricula = @Matricula", new { Matricula = matricula });
    }

    /// <summary>
    /// Parameters bind by name to the Alumno properties. last_insert_rowid() runs in the same
    /// command on the same connection, so it returns the IdAlumno of this insert.
    /// </summary>
    public int Crear(Alumno alumno)
    {
        using var conn = _context.CreateConnection();
        return conn.QuerySingle<int>(@"
            INSERT INTO Alumnos (Matricula, Nombres, Apellido1, Apellido2, Genero, FechaNacimiento, CURP,
                IdEspecialidad, IdTurno, IdSemestre, IdGrupo, Estatus, UsuarioCreacionId)
            VALUES (@Matricula, @Nombres, @Apellido1, @Apellido2, @Genero, @FechaNacimiento, @CURP,
                @IdEspecialidad, @IdTurno, @IdSemestre, @IdGrupo, @Estatus, @UsuarioCreacionId);
            SELECT last_insert_rowid();", alumno);
    }

    /// <summary>
    /// Rewrites every listed column from the object, so fields left unset on it overwrite the
    /// stored values. Activo is untouched, and an IdAlumno with no row simply updates nothing.
    /// </summary>
    public void Actualizar(Alumno alumno)
    {
        using var conn = _context.CreateConnection();
        conn.Execute(@"
            UPDATE Alumnos SET Matricula = @Matricula, Nombres = @Nombres, Apellido1 = @Apellido1,
                Apellido2 = @Apellido2, Genero = @Genero, FechaNacimiento = @FechaNacimiento, CURP = @CURP,
                IdEspecialidad = @IdEspecialidad, IdTurno = @IdTurno, IdSemestre = @IdSemestre,
                IdGrupo = @IdGrupo, Estatus = @Estatus,
                FechaModificacion = datetime('now','localtime'), UsuarioModificacionId = @UsuarioModificacionId
            WHERE IdAlumno = @IdAlumno", alumno);
    }

    /// <summary>
    /// Soft delete: the row stays and keeps its data, and the modifying user and time are stamped.
    /// </summary>
    public void Desactivar(int id, int usuarioId)
    {
        using var conn = _context.CreateConnection();
        conn.Execute(@"
            UPDATE Alumnos SET Activo = 0, FechaModificacion = datetime('now','localtime'),
                UsuarioModificacionId = @UsuarioId
            WHERE IdAlumno = @Id", new { Id = id, UsuarioId = usuarioId });
    }
}
