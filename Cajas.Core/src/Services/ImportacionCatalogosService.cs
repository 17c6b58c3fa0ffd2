/*
 * Builds downloadable Excel templates for seven catalogs and imports filled-in workbooks into the
 * matching database tables. Each importer reads the first worksheet from row 2 downward into an
 * in-memory list and collects every validation problem first; if any error was found, it returns
 * without opening a connection. Otherwise it opens one connection and one transaction, optionally
 * purges the target table (refused while dependent rows exist), and upserts each row by name or
 * key. It commits only if every statement succeeds. The four one-column catalogs share
 * LeerColumnaNombre, and the student import creates missing catalog entries as it goes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using Dapper;
using Cajas.Core.Data;
using Cajas.Core.Interfaces;
using Cajas.Core.Models;

namespace Cajas.Core.Services
{
    /// <summary>
    /// Importa catálogos simples, materias, conceptos de pago y alumnos desde archivos Excel.
    /// Cada método usa ClosedXML para parsear el archivo y Dapper para persistir,
    /// todo dentro de una transacción que se confirma solo si no hay errores fatales.
    /// </summary>
    public class ImportacionCatalogosService : IImportacionCatalogosService
    {
        /// <summary>
        /// Supplies connections only; each import call opens and disposes its own connection and
        /// transaction, so the service holds no per-import state between calls.
        /// </summary>
        private readonly AppDbContext _context;

        public ImportacionCatalogosService(AppDbContext context)
        {
            _context = context;
        }

        // -------------------------------------------------------------------
        // Layout embebido
        // -------------------------------------------------------------------

        public byte[] GenerarLayoutExcel(string catalogo)
        {
            // Builds an .xlsx in memory with a header row, an example row and a note row, and
            // returns its bytes; column order here must match the cell indices that the
            // corresponding Importar method reads.
            using var workbook = new XLWorkbook();
            // The sheet name is cosmetic: every importer reads Worksheets.First(), so a renamed
            // sheet still imports as long as it stays first.
            var ws = workbook.AddWorksheet("Datos");

            // Matching is exact and case-sensitive, so "alumnos" falls through to the default
            // branch and throws.
            switch (catalogo)
            {
                case "Especialidades":
                    EscribirLayout(ws, new[] { "Nombre" },
                                       new[] { "Ingeniería en Sistemas" });
                    break;
                case "Turnos":
                    EscribirLayout(ws, new[] { "Nombre" },
                                       new[] { "Matutino" });
                    break;
                case "Semestres":
                    EscribirLayout(ws, new[] { "Nombre" },
                                       new[] { "1° Semestre" });
                    break;
                case "Grupos":
                    EscribirLayout(ws, new[] { "Nombre" },
                                       new[] { "A" });
                    break;
                // The third column is resolved against Cat_Semestre by name during import; a blank
                // or unknown value imports the subject with no semester.
                case "Materias":
                    EscribirLayout(ws, new[] { "Clave", "Nombre", "Semestre (Nombre, opcional)" },
                                       new[] { "MAT-01", "MATEMÁTICAS", "1° Semestre" });
                    break;
                // The flag columns are read as "blank or 0 means 0, anything else means 1" by
                // ImportarConceptosPago, and CostoBase is parsed with '.' as the decimal point.
                case "ConceptosPago":
                    EscribirLayout(ws,
                        new[] { "Clave", "Descripcion", "CostoBase", "AplicaIVA (0=No, 1=Si)", "RequiereMaterias (0=No, 1=Si)" },
                        new[] { "INS", "Inscripción", "500.00", "0", "0" });
                    break;
                // ImportarAlumnos reads these eleven columns by position 1..11, so inserting or
                // reordering a column here shifts every field on import.
                case "Alumnos":
                    EscribirLayout(ws,
                        new[] { "Matricula", "Nombres", "Apellido1", "Apellido2", "Genero",
                                "FechaNacimiento", "CURP", "Especialidad", "Turno", "Semestre", "Grupo" },
                        new[] { "12345", "Juan", "Pérez", "García", "M",
                                "15/08/2005", "GOAJ050815HDFRRD09", "Ingeniería en Sistemas", "Matutino", "1° Semestre", "A" });
                    break;
                default:
                    // Thrown before EstilizarHoja or SaveAs runs, so no partial workbook is
                    // produced.
                    throw new ArgumentException($"Catálogo desconocido: {catalogo}");
            }

            // Must run after EscribirLayout, because it sizes the styled ranges from the last used
            // column, which only exists once the headers are written.
            EstilizarHoja(ws);

            // The workbook is saved into a memory stream and copied out with ToArray, so the
            // returned array stays valid after both the stream and the workbook are disposed.
            using var stream = new MemoryStream();
            workbook.SaveAs(stream);
            return stream.ToArray();
        }

        /// <summary>
        /// Writes headers into row 1 and the example into row 2, one cell per array element
        /// starting at column A; every value is written as a string, so an example like "500.00" is
        /// stored as text rather than a number.
        /// </summary>
        private static void EscribirLayout(IXLWorksheet ws, string[] headers, string[] ejemplo)
        {
            for (int i = 0; i < headers.Length; i++)
                ws.Cell(1, i + 1).Value = headers[i];

            for (int i = 0; i < ejemplo.Length; i++)
                ws.Cell(2, i + 1).Value = ejemplo[i];
        }

        private static void EstilizarHoja(IXLWorksheet ws)
        {
            // Falls back to column 1 when the sheet has no used column; with the layouts above it
            // is 1 for the simple catalogs, 3 for Materias, 5 for ConceptosPago and 11 for
            // Alumnos.
            int lastCol = ws.LastColumnUsed()?.ColumnNumber() ?? 1;

            // Header: fila 1 — fondo azul navy, letras blanco
            var headerRange = ws.Range(1, 1, 1, lastCol);
            headerRange.Style.Fill.BackgroundColor = XLColor.FromHtml("#2B4A8C");
            headerRange.Style.Font.FontColor = XLColor.White;
            headerRange.Style.Font.Bold = true;
            headerRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

            // Fila de ejemplo — fondo gris claro, texto gris en cursiva
            var ejemploRange = ws.Range(2, 1, 2, lastCol);
            ejemploRange.Style.Fill.BackgroundColor = XLColor.FromHtml("#E8E8E8");
            ejemploRange.Style.Font.FontColor = XLColor.FromHtml("#555555");
            ejemploRange.Style.Font.Italic = true;

            // Nota de advertencia en fila 3
            var notaCell = ws.Cell(3, 1);
            // The leading arrow matters: each importer skips any row whose first cell starts with
            // "←", so this note row is ignored if the user leaves it in. The example row 2 carries
            // no such marker and is imported as data unless it is deleted.
            notaCell.Value = "← Elimina las filas de ejemplo y agrega tus datos a partir de la fila 2";
            notaCell.Style.Font.FontColor = XLColor.FromHtml("#888888");
            notaCell.Style.Font.Italic = true;
            // Merges row 3 across the header width so the note spans the table; for one-column
            // layouts the range is the single cell A3.
            ws.Range(3, 1, 3, lastCol).Merge();

            // Runs last so widths account for the headers, the example values and the note.
            ws.Columns().AdjustToContents();
        }

        // -------------------------------------------------------------------
        // Catálogos simples — Especialidades, Turnos, Semestres, Grupos
        // Layout: 1 columna "Nombre"
        // -------------------------------------------------------------------

        public ResultadoImportacion ImportarEspecialidades(Stream excel, bool purgar)
        {
            // Reads and validates the names first; the returned result already carries any
            // warnings and the FilasOmitidas count for in-file duplicates, and this method keeps
            // adding to the same object.
            var nombres = LeerColumnaNombre(excel, out var resultado);
            // Any read error or empty file stops here, before any connection is opened.
            if (!resultado.Exitoso) return resultado;

            using var conn = _context.CreateConnection();
            // All purge, update and insert statements below share this transaction, so a failure
            // on any row leaves the table as it was before the call.
            using var tx = conn.BeginTransaction();
            try
            {
                if (purgar)
                {
                    // The purge is refused if even one student references any specialty,
                    // regardless of which one; nothing has been written at this point, so
                    // returning leaves the table untouched.
                    int enUso = conn.QuerySingle<int>(
                        "SELECT COUNT(*) FROM Alumnos WHERE IdEspecialidad IS NOT NULL", transaction: tx);
                    if (enUso > 0)
                    {
                        resultado.Exitoso = false;
                        resultado.Errores.Add(
                            $"No se puede purgar: {enUso} alumno(s) tienen una especialidad asignada. " +
                            "Reasigna o elimina los alumnos antes de purgar.");
                        return resultado;
                    }
                    // Deletes every specialty; after this the snapshot below is empty, so every
                    // name from the file goes down the INSERT path.
                    conn.Execute("DELETE FROM Cat_Especialidad", transaction: tx);
                }

                // One snapshot of existing rows is taken before the loop; names inside the file
                // are already unique, so rows inserted during the loop never need to be matched
                // again.
                var existentes = conn.Query<Especialidad>(
                    "SELECT * FROM Cat_Especialidad", transaction: tx).ToList();

                foreach (var nombre in nombres)
                {
                    // Comparison ignores case; for example, an existing "Matutino" matches the
                    // file's "MATUTINO".
                    var match = existentes.FirstOrDefault(e =>
                        string.Equals(e.Nombre, nombre, StringComparison.OrdinalIgnoreCase));

                    if (match != null)
                    {
                        // Rewrites the name with the file's uppercased spelling, so re-importing
                        // normalizes casing of existing rows; it is counted in FilasOmitidas
                        // rather than FilasImportadas.
                        conn.Execute("UPDATE Cat_Especialidad SET Nombre = @N WHERE IdEspecialidad = @Id",
                            new { N = nombre, Id = match.IdEspecialidad }, transaction: tx);
                        resultado.Advertencias.Add($"'{nombre}' ya existía → actualizado.");
                        resultado.FilasOmitidas++;
                    }
                    else
                    {
                        conn.Execute("INSERT INTO Cat_Especialidad (Nombre) VALUES (@N)",
                            new { N = nombre }, transaction: tx);
                        resultado.FilasImportadas++;
                    }
                }

                // Exitoso is set only after a successful commit; warnings about updated rows do
                // not affect it.
                tx.Commit();
                resultado.Exitoso = true;
            }
            catch (Exception ex)
            {
                // Any exception from any row undoes the whole import; counters and warnings
                // accumulated before the failure remain in the returned result.
                tx.Rollback();
                resultado.Exitoso = false;
                resultado.Errores.Add("Error de base de datos: " + ex.Message);
            }
            return resultado;
        }

        public ResultadoImportacion ImportarTurnos(Stream excel, bool purgar)
        {
            // Same flow as ImportarEspecialidades, applied to Cat_Turno, with the purge guarded by
            // students that have a non-null IdTurno.
            var nombres = LeerColumnaNombre(excel, out var resultado);
            if (!resultado.Exitoso) return resultado;

            using var conn = _context.CreateConnection();
            using var tx = conn.BeginTransaction();
            try
            {
                if (purgar)
                {
                    // The purge is blocked by any student with a shift assigned; nothing has been
                    // deleted yet when this returns.
                    int enUso = conn.QuerySingle<int>(
                        "SELECT COUNT(*) FROM Alumnos WHERE IdTurno IS NOT NULL", transaction: tx);
                    if (enUso > 0)
                    {
                        resultado.Exitoso = false;
                        resultado.Errores.Add(
                            $"No se puede purgar: {enUso} alumno(s) tienen un turno asignado.");
                        return resultado;
                    }
                    conn.Execute("DELETE FROM Cat_Turno", transaction: tx);
                }

                // Snapshot of existing shifts used for case-insensitive matching; after a purge it
                // is empty and every name is inserted.
                var existentes = conn.Query<Turno>("SELECT * FROM Cat_Turno", transaction: tx).ToList();

                foreach (var nombre in nombres)
                {
                    var match = existentes.FirstOrDefault(e =>
                        string.Equals(e.Nombre, nombre, StringComparison.OrdinalIgnoreCase));

                    if (match != null)
                    {
                        conn.Execute("UPDATE Cat_Turno SET Nombre = @N WHERE IdTurno = @Id",
                            new { N = nombre, Id = match.IdTurno }, transaction: tx);
                        resultado.Advertencias.Add($"'{nombre}' ya existía → actualizado.");
                        resultado.FilasOmitidas++;
                    }
                    else
                    {
                        conn.Execute("INSERT INTO Cat_Turno (Nombre) VALUES (@N)",
                            new { N = nombre }, transaction: tx);
                        resultado.FilasImportadas++;
                    }
                }

                tx.Commit();
                resultado.Exitoso = true;
            }
            catch (Exception ex)
            {
                tx.Rollback();
                resultado.Exitoso = false;
                resultado.Errores.Add("Error de base de datos: " + ex.Message);
            }
            return resultado;
        }

        public ResultadoImportacion ImportarSemestres(Stream excel, bool purgar)
        {
            // Same flow as ImportarEspecialidades, applied to Cat_Semestre; purging is guarded
            // only by Alumnos.IdSemestre, not by subjects that reference a semester.
            var nombres = LeerColumnaNombre(excel, out var resultado);
            if (!resultado.Exitoso) return resultado;

            using var conn = _context.CreateConnection();
            using var tx = conn.BeginTransaction();
            try
            {
                if (purgar)
                {
                    // Counts students with a semester assigned; any positive count aborts before
                    // the DELETE runs.
                    int enUso = conn.QuerySingle<int>(
                        "SELECT COUNT(*) FROM Alumnos WHERE IdSemestre IS NOT NULL", transaction: tx);
                    if (enUso > 0)
                    {
                        resultado.Exitoso = false;
                        resultado.Errores.Add(
                            $"No se puede purgar: {enUso} alumno(s) tienen un semestre asignado.");
                        return resultado;
                    }
                    conn.Execute("DELETE FROM Cat_Semestre", transaction: tx);
                }

                var existentes = conn.Query<Semestre>("SELECT * FROM Cat_Semestre", transaction: tx).ToList();

                foreach (var nombre in nombres)
                {
                    var match = existentes.FirstOrDefault(e =>
                        string.Equals(e.Nombre, nombre, StringComparison.OrdinalIgnoreCase));

                    if (match != null)
                    {
                        conn.Execute("UPDATE Cat_Semestre SET Nombre = @N WHERE IdSemestre = @Id",
                            new { N = nombre, Id = match.IdSemestre }, transaction: tx);
                        resultado.Advertencias.Add($"'{nombre}' ya existía → actualizado.");
                        resultado.FilasOmitidas++;
                    }
                    else
                    {
                        conn.Execute("INSERT INTO Cat_Semestre (Nombre) VALUES (@N)",
                            new { N = nombre }, transaction: tx);
                        resultado.FilasImportadas++;
                    }
                }

                tx.Commit();
                resultado.Exitoso = true;
            }
            catch (Exception ex)
            {
                tx.Rollback();
                resultado.Exitoso = false;
                resultado.Errores.Add("Error de base de datos: " + ex.Message);
            }
            return resultado;
        }

        public ResultadoImportacion ImportarGrupos(Stream excel, bool purgar)
        {
            // Same flow as ImportarEspecialidades, applied to Cat_Grupo, with the purge guarded by
            // students that have a non-null IdGrupo.
            var nombres = LeerColumnaNombre(excel, out var resultado);
            if (!resultado.Exitoso) return resultado;

            using var conn = _context.CreateConnection();
            using var tx = conn.BeginTransaction();
            try
            {
                if (purgar)
                {
                    // Any student with a group assigned prevents the purge, and the method returns
                    // before writing anything.
                    int enUso = conn.QuerySingle<int>(
                        "SELECT COUNT(*) FROM Alumnos WHERE IdGrupo IS NOT NULL", transaction: tx);
                    if (enUso > 0)
                    {
                        resultado.Exitoso = false;
                        resultado.Errores.Add(
                            $"No se puede purgar: {enUso} alumno(s) tienen un grupo asignado.");
                        return resultado;
                    }
                    conn.Execute("DELETE FROM Cat_Grupo", transaction: tx);
                }

                var existentes = conn.Query<Grupo>("SELECT * FROM Cat_Grupo", transaction: tx).ToList();

                foreach (var nombre in nombres)
                {
                    var match = existentes.FirstOrDefault(e =>
                        string.Equals(e.Nombre, nombre, StringComparison.OrdinalIgnoreCase));

                    if (match != null)
                    {
                        conn.Execute("UPDATE Cat_Grupo SET Nombre = @N WHERE IdGrupo = @Id",
                            new { N = nombre, Id = match.IdGrupo }, transaction: tx);
                        resultado.Advertencias.Add($"'{nombre}' ya existía → actualizado.");
                        resultado.FilasOmitidas++;
                    }
                    else
                    {
                        conn.Execute("INSERT INTO Cat_Grupo (Nombre) VALUES (@N)",
                            new { N = nombre }, transaction: tx);
                        resultado.FilasImportadas++;
                    }
                }

                tx.Commit();
                resultado.Exitoso = true;
            }
            catch (Exception ex)
            {
                tx.Rollback();
                resultado.Exitoso = false;
                resultado.Errores.Add("Error de base de datos: " + ex.Message);
            }
            return resultado;
        }

        // -------------------------------------------------------------------
        // Materias — Clave + Nombre + Semestre (resuelve por nombre)
        // -------------------------------------------------------------------

        public ResultadoImportacion ImportarMaterias(Stream excel, bool purgar)
        {
            // Two phases: parse and validate every row into filas, then write all of them in one
            // transaction. Any error in the first phase returns without touching the database.
            var resultado = new ResultadoImportacion();
            var filas = new List<(string Clave, string Nombre, string SemestreNombre)>();

            try
            {
                using var wb = new XLWorkbook(excel);
                var ws = wb.Worksheets.First();
                // Row 1 holds the headers, so data starts at row 2; the loop runs until the first
                // row where both Clave and Nombre are blank.
                int r = 2;
                while (true)
                {
                    // Key and name are uppercased so the in-file duplicate checks, which use exact
                    // comparison, effectively ignore case; the semester name is only trimmed and
                    // is matched case-insensitively later.
                    string clave    = ws.Cell(r, 1).GetString().Trim().ToUpper();
                    string nombre   = ws.Cell(r, 2).GetString().Trim().ToUpper();
                    string semNom   = ws.Cell(r, 3).GetString().Trim(); // semestre es opcional

                    // A row with only one of the two columns filled does not end the loop; it
                    // falls through to the required-field errors below.
                    if (string.IsNullOrWhiteSpace(clave) && string.IsNullOrWhiteSpace(nombre)) break;
                    // Skips the template's note row, whose first cell starts with the arrow.
                    if (clave.StartsWith("←")) { r++; continue; }

                    bool fila = false;
                    if (string.IsNullOrWhiteSpace(clave))  { resultado.Errores.Add($"Fila {r}: La columna 'Clave' es obligatoria."); fila = true; }
                    if (string.IsNullOrWhiteSpace(nombre)) { resultado.Errores.Add($"Fila {r}: La columna 'Nombre' es obligatoria."); fila = true; }
                    // Key length is capped at 20 characters after trimming; several errors can be
                    // recorded for the same row.
                    if (clave.Length > 20)                 { resultado.Errores.Add($"Fila {r}: La clave '{clave}' excede 20 caracteres."); fila = true; }

                    // A repeated key is only a warning: the later row is skipped and the first
                    // occurrence wins. For example, two rows with MAT-01 keep the first one's name
                    // and semester.
                    if (!fila && filas.Any(f => f.Clave == clave))
                    {
                        resultado.Advertencias.Add($"Fila {r}: Clave '{clave}' duplicada en el archivo — se omite.");
                        resultado.FilasOmitidas++;
                        r++; continue;
                    }

                    // A repeated name under a different key is an error rather than a warning, so
                    // it blocks the entire import; the message names the key that already uses it.
                    if (!fila && filas.Any(f => f.Nombre == nombre))
                    {
                        var existing = filas.First(f => f.Nombre == nombre);
                        resultado.Errores.Add($"Fila {r}: El nombre '{nombre}' está duplicado en el archivo (usado también por la clave '{existing.Clave}'). Cada materia debe tener un nombre único.");
                        fila = true;
                    }

                    // Only rows without errors are kept, but the import still aborts below if any
                    // row had an error.
                    if (!fila) filas.Add((clave, nombre, semNom));
                    r++;
                }
            }
            catch (Exception ex)
            {
                resultado.Exitoso = false;
                resultado.Errores.Add("Error al leer el archivo Excel: " + ex.Message);
                return resultado;
            }

            // One bad row anywhere blocks every row, because nothing is written when Errores is
            // non-empty.
            if (resultado.Errores.Count > 0) { resultado.Exitoso = false; return resultado; }
            if (filas.Count == 0)
            {
                resultado.Exitoso = false;
                resultado.Errores.Add("El archivo no contiene datos válidos para importar.");
                return resultado;
            }

            using var conn = _context.CreateConnection();
            using var tx   = conn.BeginTransaction();
            try
            {
                if (purgar)
                {
                    // Purging subjects is refused while any concept-to-subject link exists,
                    // regardless of which subjects those links point to.
                    int enUso = conn.QuerySingle<int>("SELECT COUNT(*) FROM ConceptoPago_Materias", transaction: tx);
                    if (enUso > 0)
                    {
                        resultado.Exitoso = false;
                        resultado.Errores.Add(
                            $"No se puede purgar: {enUso} relación(es) de concepto-materia existen. " +
                            "Elimina las asociaciones desde el catálogo de Conceptos de Pago primero.");
                        return resultado;
                    }
                    // Deletes every subject, so the snapshot below is empty and every file row is
                    // inserted.
                    conn.Execute("DELETE FROM Cat_Materias", transaction: tx);
                }

                // Catalog and existing-subject snapshots are read once; subjects inserted or
                // renamed inside the loop are not reflected in existentes.
                var todosSemestres = conn.Query<Semestre>("SELECT * FROM Cat_Semestre", transaction: tx).ToList();
                var existentes     = conn.Query<Materia>("SELECT * FROM Cat_Materias",  transaction: tx).ToList();

                foreach (var (clave, nombre, semNom) in filas)
                {
                    int? idSem = null;
                    // An unknown semester name is not an error: the subject is still written with
                    // a null semester and a warning is added.
                    if (!string.IsNullOrWhiteSpace(semNom))
                    {
                        var sem = todosSemestres.FirstOrDefault(s =>
                            string.Equals(s.Nombre, semNom, StringComparison.OrdinalIgnoreCase));
                        if (sem != null) idSem = sem.IdSemestre;
                        else resultado.Advertencias.Add($"Clave '{clave}': semestre '{semNom}' no encontrado en el catálogo — se importa sin semestre.");
                    }

                    // The key decides between UPDATE and INSERT; the name lookup next only guards
                    // uniqueness against other existing subjects.
                    var match = existentes.FirstOrDefault(m =>
                        string.Equals(m.Clave, clave, StringComparison.OrdinalIgnoreCase));

                    var nameMatch = existentes.FirstOrDefault(m =>
                        string.Equals(m.Nombre, nombre, StringComparison.OrdinalIgnoreCase));

                    // Throws when the name belongs to a different subject. For example, with
                    // existing (Id 5, MAT-01, MATEMÁTICAS), a row (MAT-02, MATEMÁTICAS) has match
                    // null, so -1 is compared with 5 and it throws; a row (MAT-01, MATEMÁTICAS)
                    // gives 5 versus 5 and updates.
                    if (nameMatch != null && nameMatch.IdMateria != (match?.IdMateria ?? -1))
                    {
                        // The throw is caught below, which rolls back every row already written in
                        // this call.
                        throw new Exception($"La materia con clave '{clave}' intenta usar el nombre '{nombre}', pero este nombre ya está registrado con la clave '{nameMatch.Clave}'. (Los nombres deben ser únicos)");
                    }

                    if (match != null)
                    {
                        // Both the name and the semester are overwritten, so a blank or unresolved
                        // semester in the file clears the semester of an existing subject.
                        conn.Execute(
                            "UPDATE Cat_Materias SET Nombre = @N, IdSemestre = @S WHERE IdMateria = @Id",
                            new { N = nombre, S = idSem, Id = match.IdMateria }, transaction: tx);
                        resultado.Advertencias.Add($"Clave '{clave}' ya existía → nombre/semestre actualizado.");
                        resultado.FilasOmitidas++;
                    }
                    else
                    {
                        // The key is stored uppercased, as read; FilasImportadas counts only new
                        // keys.
                        conn.Execute(
                            "INSERT INTO Cat_Materias (Clave, Nombre, IdSemestre) VALUES (@C, @N, @S)",
                            new { C = clave, N = nombre, S = idSem }, transaction: tx);
                        resultado.FilasImportadas++;
                    }
                }

                // Commit happens once after the loop, so the import is all-or-nothing.
                tx.Commit();
                resultado.Exitoso = true;
            }
            catch (Exception ex)
            {
                // Rolls back on any failure, including the name-collision exception raised above.
                tx.Rollback();
                resultado.Exitoso = false;
                resultado.Errores.Add("Error de base de datos: " + ex.Message);
            }
            return resultado;
        }

        // -------------------------------------------------------------------
        // Conceptos de Pago — Clave + Descripcion + CostoBase + AplicaIVA + RequiereMaterias
        // -------------------------------------------------------------------

        public ResultadoImportacion ImportarConceptosPago(Stream excel, bool purgar)
        {
            // Same two-phase structure as ImportarMaterias: parse and validate all rows, then
            // upsert by Clave in one transaction.
            var resultado = new ResultadoImportacion();
            var filas = new List<(string Clave, string Descripcion, decimal Costo, int AplicaIVA, int RequiereMaterias)>();

            try
            {
                using var wb = new XLWorkbook(excel);
                var ws = wb.Worksheets.First();
                int r = 2;
                while (true)
                {
                    // Key and description are uppercased; the flag columns are uppercased too,
                    // though only blank and "0" are tested.
                    string clave   = ws.Cell(r, 1).GetString().Trim().ToUpper();
                    string desc    = ws.Cell(r, 2).GetString().Trim().ToUpper();
                    string costoS  = ws.Cell(r, 3).GetString().Trim();
                    string ivaS    = ws.Cell(r, 4).GetString().Trim().ToUpper();
                    string matS    = ws.Cell(r, 5).GetString().Trim().ToUpper();

                    // Parsing stops at the first row with both Clave and Descripcion blank.
                    if (string.IsNullOrWhiteSpace(clave) && string.IsNullOrWhiteSpace(desc)) break;
                    if (clave.StartsWith("←")) { r++; continue; }

                    bool fila = false;
                    if (string.IsNullOrWhiteSpace(clave)) { resultado.Errores.Add($"Fila {r}: La columna 'Clave' es obligatoria."); fila = true; }
                    if (string.IsNullOrWhiteSpace(desc))  { resultado.Errores.Add($"Fila {r}: La columna 'Descripcion' es obligatoria."); fila = true; }

                    // Strips "$" and "," before parsing with the invariant culture, so "$1,250.50"
                    // becomes "1250.50" and then 1250.50, and a comma is always treated as a
                    // thousands separator. A blank or negative cost is an error.
                    if (!decimal.TryParse(costoS.Replace("$", "").Replace(",", ""),
                            System.Globalization.NumberStyles.Any,
                            System.Globalization.CultureInfo.InvariantCulture, out var costo) || costo < 0)
                    { resultado.Errores.Add($"Fila {r}: 'CostoBase' inválido ('{costoS}'). Use un número positivo, p.ej. 500.00"); fila = true; }

                    // Blank or "0" gives 0; any other non-blank value, such as "1", "SI" or "2",
                    // gives 1. The same rule applies to RequiereMaterias.
                    int aplicaIva = (!string.IsNullOrWhiteSpace(ivaS) && ivaS != "0") ? 1 : 0;
                    int reqMat    = (!string.IsNullOrWhiteSpace(matS) && matS != "0") ? 1 : 0;

                    // A repeated key keeps the first row and skips later ones with a warning; rows
                    // that already had errors are not checked here.
                    if (!fila && filas.Any(f => f.Clave == clave))
                    {
                        resultado.Advertencias.Add($"Fila {r}: Clave '{clave}' duplicada en el archivo — se omite.");
                        resultado.FilasOmitidas++;
                        r++; continue;
                    }

                    if (!fila) filas.Add((clave, desc, costo, aplicaIva, reqMat));
                    r++;
                }
            }
            catch (Exception ex)
            {
                resultado.Exitoso = false;
                resultado.Errores.Add("Error al leer el archivo Excel: " + ex.Message);
                return resultado;
            }

            // Any recorded error blocks the whole import before a connection is opened.
            if (resultado.Errores.Count > 0) { resultado.Exitoso = false; return resultado; }
            if (filas.Count == 0)
            {
                resultado.Exitoso = false;
                resultado.Errores.Add("El archivo no contiene datos válidos para importar.");
                return resultado;
            }

            using var conn = _context.CreateConnection();
            using var tx   = conn.BeginTransaction();
            try
            {
                if (purgar)
                {
                    // Purging is refused while any receipt detail exists at all, not only details
                    // for concepts in this file.
                    int enUso = conn.QuerySingle<int>(
                        "SELECT COUNT(*) FROM Detalle_Recibos", transaction: tx);
                    if (enUso > 0)
                    {
                        resultado.Exitoso = false;
                        resultado.Errores.Add(
                            $"No se puede purgar: existen {enUso} detalle(s) de recibos que hacen referencia a conceptos de pago. " +
                            "No es posible eliminar conceptos que ya tienen recibos emitidos.");
                        return resultado;
                    }
                    conn.Execute("DELETE FROM Cat_ConceptosPago", transaction: tx);
                }

                // Snapshot of existing concepts; keys in filas are already unique, so rows
                // inserted in the loop never need to be matched again.
                var existentes = conn.Query<ConceptoPago>("SELECT * FROM Cat_ConceptosPago", transaction: tx).ToList();

                foreach (var (clave, desc, costo, aplicaIva, reqMat) in filas)
                {
                    var match = existentes.FirstOrDefault(c =>
                        string.Equals(c.Clave, clave, StringComparison.OrdinalIgnoreCase));

                    if (match != null)
                    {
                        // Every column except the key is overwritten from the file, including both
                        // flags.
                        conn.Execute(@"
                        UPDATE Cat_ConceptosPago
                           SET Descripcion = @D, CostoBase = @CB, AplicaIVA = @IVA, RequiereMaterias = @RM
                         WHERE IdConcepto = @Id",
                            new { D = desc, CB = costo, IVA = aplicaIva, RM = reqMat, Id = match.IdConcepto },
                            transaction: tx);
                        resultado.Advertencias.Add($"Clave '{clave}' ya existía → actualizado.");
                        resultado.FilasOmitidas++;
                    }
                    else
                    {
                        conn.Execute(@"
                        INSERT INTO Cat_ConceptosPago (Clave, Descripcion, CostoBase, AplicaIVA, RequiereMaterias)
                        VALUES (@C, @D, @CB, @IVA, @RM)",
                            new { C = clave, D = desc, CB = costo, IVA = aplicaIva, RM = reqMat },
                            transaction: tx);
                        // Only new keys count as imported; updated ones were counted in
                        // FilasOmitidas above.
                        resultado.FilasImportadas++;
                    }
                }

                tx.Commit();
                resultado.Exitoso = true;
            }
            catch (Exception ex)
            {
                tx.Rollback();
                resultado.Exitoso = false;
                resultado.Errores.Add("Error de base de datos: " + ex.Message);
            }
            return resultado;
        }

        // -------------------------------------------------------------------
        // Alumnos — 11 columnas, resuelve FKs por nombre, autocrea catálogos faltantes
        // -------------------------------------------------------------------

        public ResultadoImportacion ImportarAlumnos(Stream excel, bool purgar)
        {
            // Same two-phase shape as the other imports: validate every row first, then in one
            // transaction resolve catalog names to ids, create missing catalog entries, and upsert
            // students by Matricula.
            var resultado = new ResultadoImportacion();
            var filas = new List<(string Matricula, string Nombres, string Ap1, string Ap2,
                                   string Genero, string FechaNac, string Curp,
                                   string? EspNom, string? TurnoNom, string? SemNom, string? GrupoNom)>();

            try
            {
                using var wb = new XLWorkbook(excel);
                var ws = wb.Worksheets.First();
                int r = 2;
                while (true)
                {
                    // Every text field except the birth date is uppercased; the date stays as the
                    // cell's trimmed text and is stored without parsing or validation.
                    string matricula = ws.Cell(r, 1).GetString().Trim().ToUpper();
                    string nombres   = ws.Cell(r, 2).GetString().Trim().ToUpper();
                    string ap1       = ws.Cell(r, 3).GetString().Trim().ToUpper();
                    string ap2       = ws.Cell(r, 4).GetString().Trim().ToUpper();
                    string genero    = ws.Cell(r, 5).GetString().Trim().ToUpper();
                    string fechaNac  = ws.Cell(r, 6).GetString().Trim();
                    string curp      = ws.Cell(r, 7).GetString().Trim().ToUpper();
                    // GetString().Trim() yields a string here, blank when the cell is empty; a
                    // blank catalog name becomes a null foreign key later.
                    string? espNom   = ws.Cell(r, 8).GetString().Trim().ToUpper();
                    string? turNom   = ws.Cell(r, 9).GetString().Trim().ToUpper();
                    string? semNom   = ws.Cell(r, 10).GetString().Trim().ToUpper();
                    string? gruNom   = ws.Cell(r, 11).GetString().Trim().ToUpper();

                    // The loop ends at the first row where both the key column and Nombres are
                    // blank.
                    if (string.IsNullOrWhiteSpace(matricula) && string.IsNullOrWhiteSpace(nombres)) break;
                    // Skips the template note row; the example student in row 2 has no marker and
                    // is imported unless deleted.
                    if (matricula.StartsWith("←")) { r++; continue; }

                    bool fila = false;
                    // Only Matricula, Nombres and Apellido1 are required; the second surname,
                    // gender, date, CURP and catalog columns may be blank.
                    if (string.IsNullOrWhiteSpace(matricula)) { resultado.Errores.Add($"Fila {r}: 'Matricula' es obligatoria."); fila = true; }
                    if (string.IsNullOrWhiteSpace(nombres))   { resultado.Errores.Add($"Fila {r}: 'Nombres' es obligatorio."); fila = true; }
                    if (string.IsNullOrWhiteSpace(ap1))       { resultado.Errores.Add($"Fila {r}: 'Apellido1' (Paterno) es obligatorio."); fila = true; }

                    // Matrícula duplicates inside the file keep the first occurrence; later ones
                    // are skipped with a warning and counted in FilasOmitidas.
                    if (!fila && filas.Any(f => string.Equals(f.Matricula, matricula, StringComparison.OrdinalIgnoreCase)))
                    {
                        resultado.Advertencias.Add($"Fila {r}: Matrícula '{matricula}' duplicada en el archivo — se omite la segunda aparición.");
                        resultado.FilasOmitidas++;
                        r++; continue;
                    }

                    if (!fila) filas.Add((matricula, nombres, ap1, ap2, genero, fechaNac, curp, espNom, turNom, semNom, gruNom));
                    r++;
                }
            }
            catch (Exception ex)
            {
                resultado.Exitoso = false;
                resultado.Errores.Add("Error al leer el archivo Excel: " + ex.Message);
                return resultado;
            }

            // Any row error aborts the whole import before the database is touched.
            if (resultado.Errores.Count > 0) { resultado.Exitoso = false; return resultado; }
            if (filas.Count == 0)
            {
                resultado.Exitoso = false;
                resultado.Errores.Add("El archivo no contiene datos válidos para importar.");
                return resultado;
            }

            using var conn = _context.CreateConnection();
            using var tx   = conn.BeginTransaction();
            try
            {
                if (purgar)
                {
                    // Purging students is refused while any receipt exists, regardless of which
                    // student it belongs to.
                    int enUso = conn.QuerySingle<int>("SELECT COUNT(*) FROM Recibos", transaction: tx);
                    if (enUso > 0)
                    {
                        resultado.Exitoso = false;
                        resultado.Errores.Add($"No se puede purgar: existen {enUso} recibos asociados a alumnos.");
                        return resultado;
                    }
                    // Deletes every student; the existence check below then finds nothing, so
                    // every row is inserted.
                    conn.Execute("DELETE FROM Alumnos", transaction: tx);
                }

                // Pre-cargar catálogos para resolver nombres → IDs
                var especialidades = conn.Query<Especialidad>("SELECT * FROM Cat_Especialidad", transaction: tx).ToList();
                // These lists are kept up to date as entries are created, so later rows in the
                // same file reuse a catalog entry created by an earlier row.
                var turnos         = conn.Query<Turno>("SELECT * FROM Cat_Turno",         transaction: tx).ToList();
                var semestres      = conn.Query<Semestre>("SELECT * FROM Cat_Semestre",    transaction: tx).ToList();
                var grupos         = conn.Query<Grupo>("SELECT * FROM Cat_Grupo",          transaction: tx).ToList();

                foreach (var f in filas)
                {
                    // Each id stays null when its column is blank, and that null is written on
                    // both insert and update.
                    int? idEsp = null, idTurno = null, idSem = null, idGrupo = null;

                    // Lookup ignores case; for example, an existing "Ingeniería en Sistemas"
                    // matches the uppercased "INGENIERÍA EN SISTEMAS".
                    if (!string.IsNullOrWhiteSpace(f.EspNom))
                    {
                        var esp = especialidades.FirstOrDefault(x => string.Equals(x.Nombre, f.EspNom, StringComparison.OrdinalIgnoreCase));
                        if (esp == null)
                        {
                            // A missing specialty is inserted inside the same transaction, so a
                            // later failure also removes the auto-created entry.
                            conn.Execute("INSERT INTO Cat_Especialidad (Nombre) VALUES (@N)", new { N = f.EspNom }, transaction: tx);
                            // SQLite's last_insert_rowid() returns the rowid of the last insert on
                            // this connection, which is the row just created, so this re-reads it
                            // to get its id.
                            esp = conn.QuerySingle<Especialidad>("SELECT * FROM Cat_Especialidad WHERE IdEspecialidad = last_insert_rowid()", transaction: tx);
                            // Adding the new entry to the cached list means the warning and the
                            // insert happen once per new name, not once per student.
                            especialidades.Add(esp);
                            resultado.Advertencias.Add($"Especialidad '{f.EspNom}' creada automáticamente.");
                        }
                        idEsp = esp.IdEspecialidad;
                    }

                    if (!string.IsNullOrWhiteSpace(f.TurnoNom))
                    {
                        var tur = turnos.FirstOrDefault(x => string.Equals(x.Nombre, f.TurnoNom, StringComparison.OrdinalIgnoreCase));
                        if (tur == null)
                        {
                            // Same create-on-miss step as for specialties, applied to shifts.
                            conn.Execute("INSERT INTO Cat_Turno (Nombre) VALUES (@N)", new { N = f.TurnoNom }, transaction: tx);
                            tur = conn.QuerySingle<Turno>("SELECT * FROM Cat_Turno WHERE IdTurno = last_insert_rowid()", transaction: tx);
                            turnos.Add(tur);
                            resultado.Advertencias.Add($"Turno '{f.TurnoNom}' creado automáticamente.");
                        }
                        idTurno = tur.IdTurno;
                    }

                    if (!string.IsNullOrWhiteSpace(f.SemNom))
                    {
                        var sem = semestres.FirstOrDefault(x => string.Equals(x.Nombre, f.SemNom, StringComparison.OrdinalIgnoreCase));
                        if (sem == null)
                        {
                            // Same create-on-miss step, applied to semesters; names arrive
                            // uppercased, so a created semester is stored uppercased.
                            conn.Execute("INSERT INTO Cat_Semestre (Nombre) VALUES (@N)", new { N = f.SemNom }, transaction: tx);
                            sem = conn.QuerySingle<Semestre>("SELECT * FROM Cat_Semestre WHERE IdSemestre = last_insert_rowid()", transaction: tx);
                            semestres.Add(sem);
                            resultado.Advertencias.Add($"Semestre '{f.SemNom}' creado automáticamente.");
                        }
                        idSem = sem.IdSemestre;
                    }

                    if (!string.IsNullOrWhiteSpace(f.GrupoNom))
                    {
                        var gru = grupos.FirstOrDefault(x => string.Equals(x.Nombre, f.GrupoNom, StringComparison.OrdinalIgnoreCase));
                        if (gru == null)
                        {
                            // Same create-on-miss step, applied to groups.
                            conn.Execute("INSERT INTO Cat_Grupo (Nombre) VALUES (@N)", new { N = f.GrupoNom }, transaction: tx);
                            gru = conn.QuerySingle<Grupo>("SELECT * FROM Cat_Grupo WHERE IdGrupo = last_insert_rowid()", transaction: tx);
                            grupos.Add(gru);
                            resultado.Advertencias.Add($"Grupo '{f.GrupoNom}' creado automáticamente.");
                        }
                        idGrupo = gru.IdGrupo;
                    }

                    // Upsert por Matrícula (case-insensitive)
                    bool existe = conn.QuerySingle<int>(
                        "SELECT COUNT(*) FROM Alumnos WHERE LOWER(Matricula) = LOWER(@M)",
                        new { M = f.Matricula }, transaction: tx) > 0;

                    // The existence check runs one query per row against the table itself, so it
                    // also sees students inserted earlier in this loop.
                    if (existe)
                    {
                        // Overwrites every column, so blank cells in the file clear existing
                        // values; for example, a blank Grupo sets IdGrupo to null. Matching uses
                        // LOWER on both sides, the same rule as the existence check.
                        conn.Execute(@"
                        UPDATE Alumnos
                        SET Nombres = @Nombres, Apellido1 = @Ap1, Apellido2 = @Ap2, Genero = @Genero, FechaNacimiento = @FechaNac, CURP = @Curp,
                            IdEspecialidad = @IdEsp, IdTurno = @IdTurno, IdSemestre = @IdSem, IdGrupo = @IdGrupo
                        WHERE LOWER(Matricula) = LOWER(@Matricula)",
                            new {
                                Nombres = f.Nombres, Ap1 = f.Ap1, Ap2 = f.Ap2,
                                Genero = f.Genero, FechaNac = f.FechaNac, Curp = f.Curp,
                                IdEsp = idEsp, IdTurno = idTurno, IdSem = idSem, IdGrupo = idGrupo,
                                Matricula = f.Matricula
                            }, transaction: tx);
                        resultado.Advertencias.Add($"Matrícula '{f.Matricula}' ya existía → actualizado.");
                        // Updated students are counted with skipped duplicates in FilasOmitidas,
                        // not in FilasImportadas.
                        resultado.FilasOmitidas++;
                    }
                    else
                    {
                        // The Matricula is stored uppercased as read from the file.
                        conn.Execute(@"
                        INSERT INTO Alumnos (Matricula, Nombres, Apellido1, Apellido2, Genero, FechaNacimiento, CURP, IdEspecialidad, IdTurno, IdSemestre, IdGrupo)
                        VALUES (@Matricula, @Nombres, @Ap1, @Ap2, @Genero, @FechaNac, @Curp, @IdEsp, @IdTurno, @IdSem, @IdGrupo)",
                            new {
                                Matricula = f.Matricula, Nombres = f.Nombres, Ap1 = f.Ap1, Ap2 = f.Ap2,
                                Genero = f.Genero, FechaNac = f.FechaNac, Curp = f.Curp,
                                IdEsp = idEsp, IdTurno = idTurno, IdSem = idSem, IdGrupo = idGrupo
                            }, transaction: tx);
                        resultado.FilasImportadas++;
                    }
                }

                // One commit covers students and any catalog entries created on the way.
                tx.Commit();
                resultado.Exitoso = true;
            }
            catch (Exception ex)
            {
                // Rolls back students and auto-created catalog entries alike.
                tx.Rollback();
                resultado.Exitoso = false;
                resultado.Errores.Add("Error de base de datos: " + ex.Message);
            }
            return resultado;
        }

        // -------------------------------------------------------------------
        // Helper privado — lee la columna 'Nombre' (col 1) desde fila 2
        // -------------------------------------------------------------------

        private static List<string> LeerColumnaNombre(Stream excel, out ResultadoImportacion resultado)
        {
            // Starts as successful and is downgraded below; callers return immediately when
            // Exitoso is false.
            resultado = new ResultadoImportacion { Exitoso = true };
            var nombres = new List<string>();

            try
            {
                // Reads only the first worksheet and only column A; any other columns are ignored.
                using var wb = new XLWorkbook(excel);
                var ws = wb.Worksheets.First();
                int r = 2;
                while (true)
                {
                    // Names are uppercased here, which is the casing the simple-catalog upserts
                    // write back to existing rows.
                    string nombre = ws.Cell(r, 1).GetString().Trim().ToUpper();
                    // Stops at the first blank cell in column A, so rows after a gap are never
                    // read.
                    if (string.IsNullOrWhiteSpace(nombre)) break;
                    // Saltar la fila de nota de advertencia
                    if (nombre.StartsWith("←")) { r++; continue; }
                    // Names longer than 200 characters are errors that block the whole import.
                    if (nombre.Length > 200)
                    {
                        // Shows only the first 30 characters; this is always in range because the
                        // name has more than 200.
                        resultado.Errores.Add($"Fila {r}: El nombre '{nombre[..30]}...' excede 200 caracteres.");
                        r++; continue;
                    }
                    // Names are already uppercased, so repeats with different casing are caught
                    // here; the first occurrence is kept and later ones are skipped.
                    if (nombres.Any(n => string.Equals(n, nombre, StringComparison.OrdinalIgnoreCase)))
                    {
                        resultado.Advertencias.Add($"Fila {r}: '{nombre}' está duplicado en el archivo — se omite.");
                        resultado.FilasOmitidas++;
                        r++; continue;
                    }
                    nombres.Add(nombre);
                    r++;
                }
            }
            catch (Exception ex)
            {
                resultado.Exitoso = false;
                resultado.Errores.Add("Error al leer el archivo Excel: " + ex.Message);
                // Returns whatever was collected before the failure, but Exitoso is false, so
                // callers discard it.
                return nombres;
            }

            // An empty column becomes an error only if no other error was already recorded,
            // avoiding a misleading second message.
            if (nombres.Count == 0 && resultado.Errores.Count == 0)
            {
                resultado.Exitoso = false;
                resultado.Errores.Add("El archivo no contiene datos válidos para importar (columna 'Nombre' vacía a partir de la fila 2).");
            }

            // Any collected error, even a single over-long name, makes Exitoso false, so nothing
            // is imported.
            if (resultado.Errores.Count > 0) resultado.Exitoso = false;

            // The returned list has no blanks, no note rows and no case-insensitive repeats, in
            // file order.
            return nombres;
        }
    }
}
