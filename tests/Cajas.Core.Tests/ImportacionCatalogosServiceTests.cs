/*
 * Tests the catalog import service end to end through real Excel files. `Layout` takes the
 * service's own generated template, writes test rows into it and returns it as a stream. The
 * stream is then fed to the matching `Importar*` method against a fresh database. The tests check
 * how many rows are imported versus omitted, the error and warning messages, that names are stored
 * in uppercase, and that an optional purge of existing data is refused when dependent rows exist.
 * When any row fails validation, nothing is loaded.
 */
using Cajas.Core.Models;
using Cajas.Core.Services;
using ClosedXML.Excel;

namespace Cajas.Core.Tests;

public class ImportacionCatalogosServiceTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for every test, so each test gets its own database, and
    /// `Dispose` releases it.
    /// </summary>
    private readonly BaseDatosPrueba _db = new();
    private readonly ImportacionCatalogosService _svc;

    public ImportacionCatalogosServiceTests() => _svc = new ImportacionCatalogosService(_db.Contexto);

    public void Dispose() => _db.Dispose();

    // Fills the generated layout: the first row replaces the example, the rest go under the note row.
    private MemoryStream Layout(string catalogo, params string[][] filas)
    {
        // Starting from the generated template keeps the header row and the note row exactly as
        // the service expects them.
        using var wb = new XLWorkbook(new MemoryStream(_svc.GenerarLayoutExcel(catalogo)));
        var ws = wb.Worksheet(1);
        ws.Row(2).Clear();
        for (int i = 0; i < filas.Length; i++)
            for (int c = 0; c < filas[i].Length; c++)
                ws.Cell(i == 0 ? 2 : i + 3, c + 1).Value = filas[i][c];
        var ms = new MemoryStream();
        wb.SaveAs(ms);
        ms.Position = 0;
        return ms;
    }

    /// <summary>
    /// Routes the four single-column catalogs; any other name falls through to the groups import.
    /// </summary>
    private ResultadoImportacion ImportarSimple(string catalogo, Stream s, bool purgar) => catalogo switch
    {
        "Especialidades" => _svc.ImportarEspecialidades(s, purgar),
        "Turnos" => _svc.ImportarTurnos(s, purgar),
        "Semestres" => _svc.ImportarSemestres(s, purgar),
        _ => _svc.ImportarGrupos(s, purgar),
    };

    [Theory]
    [InlineData("Especialidades", "Nombre")]
    [InlineData("Turnos", "Nombre")]
    [InlineData("Semestres", "Nombre")]
    [InlineData("Grupos", "Nombre")]
    [InlineData("Materias", "Clave|Nombre|Semestre (Nombre, opcional)")]
    [InlineData("ConceptosPago", "Clave|Descripcion|CostoBase|AplicaIVA (0=No, 1=Si)|RequiereMaterias (0=No, 1=Si)")]
    [InlineData("Alumnos", "Matricula|Nombres|Apellido1|Apellido2|Genero|FechaNacimiento|CURP|Especialidad|Turno|Semestre|Grupo")]
    public void GenerarLayoutExcel_AbreConEncabezadosEjemploYNota(string catalogo, string encabezados)
    {
        using var wb = new XLWorkbook(new MemoryStream(_svc.GenerarLayoutExcel(catalogo)));
        var ws = wb.Worksheet("Datos");
        var esperados = encabezados.Split('|');

        Assert.Equal(esperados, Enumerable.Range(1, esperados.Length).Select(c => ws.Cell(1, c).GetString()));
        // The cell after the last header must be empty, so the template has no extra columns.
        Assert.Equal("", ws.Cell(1, esperados.Length + 1).GetString());
        Assert.NotEqual("", ws.Cell(2, 1).GetString());
        // Row 2 holds an example value and row 3 a note beginning with an arrow.
        Assert.StartsWith("←", ws.Cell(3, 1).GetString());
    }

    [Fact]
    public void GenerarLayoutExcel_CatalogoDesconocido_Lanza()
    {
        // Catalog names are matched exactly, so the lowercase spelling is rejected.
        Assert.Throws<ArgumentException>(() => _svc.GenerarLayoutExcel("especialidades"));
    }

    [Theory]
    [InlineData("Especialidades", "Cat_Especialidad")]
    [InlineData("Turnos", "Cat_Turno")]
    [InlineData("Semestres", "Cat_Semestre")]
    [InlineData("Grupos", "Cat_Grupo")]
    public void ImportarSimple_CargaNuevosYActualizaExistentesSinDuplicar(string catalogo, string tabla)
    {
        _db.Exec($"INSERT INTO {tabla} (Nombre) VALUES ('EXISTENTE')");
        var antes = _db.Sql<string>($"SELECT Nombre FROM {tabla}").Count;

        // "nuevo uno" repeats the first row apart from case, and "existente" matches the row
        // already present. Only "Nuevo Uno" is inserted, so the counts are 1 imported and 2
        // omitted.
        var r = ImportarSimple(catalogo, Layout(catalogo, ["Nuevo Uno"], ["nuevo uno"], ["existente"]), false);

        Assert.True(r.Exitoso, string.Join("; ", r.Errores));
        Assert.Equal((1, 2), (r.FilasImportadas, r.FilasOmitidas));
        var nombres = _db.Sql<string>($"SELECT Nombre FROM {tabla}");
        Assert.Equal(antes + 1, nombres.Count);
        // Names are stored in uppercase.
        Assert.Contains("NUEVO UNO", nombres);
    }

    [Theory]
    [InlineData("Especialidades", "Cat_Especialidad")]
    [InlineData("Turnos", "Cat_Turno")]
    [InlineData("Semestres", "Cat_Semestre")]
    [InlineData("Grupos", "Cat_Grupo")]
    public void ImportarSimple_PurgarVaciaPrimero(string catalogo, string tabla)
    {
        _db.Exec($"INSERT INTO {tabla} (Nombre) VALUES ('VIEJO')");

        var r = ImportarSimple(catalogo, Layout(catalogo, ["Nuevo"]), true);

        Assert.True(r.Exitoso, string.Join("; ", r.Errores));
        // With purge on, the old row is deleted before the import, so only the new name remains.
        Assert.Equal(["NUEVO"], _db.Sql<string>($"SELECT Nombre FROM {tabla}"));
    }

    [Theory]
    [InlineData("Especialidades", "Cat_Especialidad", "IdEspecialidad")]
    [InlineData("Turnos", "Cat_Turno", "IdTurno")]
    [InlineData("Semestres", "Cat_Semestre", "IdSemestre")]
    [InlineData("Grupos", "Cat_Grupo", "IdGrupo")]
    public void ImportarSimple_PurgarConAlumnosAsignados_NoBorraNada(string catalogo, string tabla, string columna)
    {
        _db.Exec($"INSERT INTO {tabla} (Nombre) VALUES ('VIEJO')");
        // Links a student to the newest catalog row, which is the one that a purge would have to
        // delete.
        _db.Exec($"INSERT INTO Alumnos (Matricula, Nombres, Apellido1, {columna}) VALUES ('A1', 'ANA', 'LOPEZ', (SELECT MAX(rowid) FROM {tabla}))");
        var antes = _db.Sql<string>($"SELECT Nombre FROM {tabla}");

        var r = ImportarSimple(catalogo, Layout(catalogo, ["Nuevo"]), true);

        Assert.False(r.Exitoso);
        // The purge is refused with a single error, and the catalog is left exactly as it was,
        // with the import not applied either.
        Assert.StartsWith("No se puede purgar", Assert.Single(r.Errores));
        Assert.Equal(antes, _db.Sql<string>($"SELECT Nombre FROM {tabla}"));
    }

    [Theory]
    [InlineData("Especialidades", "Cat_Especialidad")]
    [InlineData("Turnos", "Cat_Turno")]
    [InlineData("Semestres", "Cat_Semestre")]
    [InlineData("Grupos", "Cat_Grupo")]
    public void ImportarSimple_NombreDeMasDe200_ReportaErrorYNoCarga(string catalogo, string tabla)
    {
        var antes = _db.Sql<string>($"SELECT Nombre FROM {tabla}");

        // The second supplied row lands in sheet row 4; its name of 201 characters fails the limit
        // of 200, so even the valid "Bueno" row is not loaded.
        var r = ImportarSimple(catalogo, Layout(catalogo, ["Bueno"], [new string('x', 201)]), false);

        Assert.False(r.Exitoso);
        Assert.Contains("Fila 4", Assert.Single(r.Errores));
        Assert.Contains("excede 200 caracteres", r.Errores[0]);
        Assert.Equal(antes, _db.Sql<string>($"SELECT Nombre FROM {tabla}"));
    }

    [Fact]
    public void ImportarMaterias_CargaActualizaPorClaveYResuelveSemestre()
    {
        _db.Exec("INSERT INTO Cat_Semestre (Nombre) VALUES ('1° Semestre')");
        _db.Exec("INSERT INTO Cat_Materias (Clave, Nombre) VALUES ('MAT-01', 'VIEJO')");

        // "mat-01" updates the existing MAT-01 and matches "1° semestre" case-insensitively.
        // FIS-01 and QUI-01 are new, and "fis-01" repeats a key already in the file. That gives 2
        // imported (FIS, QUI) and 2 omitted (the update and the repeat).
        var r = _svc.ImportarMaterias(Layout("Materias",
            ["mat-01", "Matemáticas", "1° semestre"],
            ["FIS-01", "Física", ""],
            ["QUI-01", "Química", "9° Semestre"],
            ["fis-01", "Otra", ""]), false);

        Assert.True(r.Exitoso, string.Join("; ", r.Errores));
        Assert.Equal((2, 2), (r.FilasImportadas, r.FilasOmitidas));
        // An unknown semester does not reject the row; it produces a warning and leaves
        // `IdSemestre` null.
        Assert.Contains(r.Advertencias, a => a.Contains("'9° Semestre' no encontrado"));
        var m = _db.Sql<Materia>("SELECT * FROM Cat_Materias ORDER BY Clave");
        Assert.Equal(["FIS-01", "MAT-01", "QUI-01"], m.Select(x => x.Clave));
        Assert.Equal(["FÍSICA", "MATEMÁTICAS", "QUÍMICA"], m.Select(x => x.Nombre));
        // Semester id 1 is the one inserted at the start of this test into an otherwise empty
        // table.
        Assert.Equal(new int?[] { null, 1, null }, m.Select(x => x.IdSemestre));
    }

    [Fact]
    public void ImportarMaterias_FilasInvalidas_ReportaCadaUnaYNoCarga()
    {
        // Expected errors, in row order: a missing key, a missing name, a key longer than 20
        // characters, and "Repetida"/"repetida", which collide once uppercased. That makes four
        // errors from five rows.
        var r = _svc.ImportarMaterias(Layout("Materias",
            ["", "Sin clave", ""],
            ["ABC", "", ""],
            [new string('K', 21), "Larga", ""],
            ["K1", "Repetida", ""],
            ["K2", "repetida", ""]), false);

        Assert.False(r.Exitoso);
        Assert.Equal(4, r.Errores.Count);
        Assert.Contains("'Clave' es obligatoria", r.Errores[0]);
        Assert.Contains("'Nombre' es obligatoria", r.Errores[1]);
        Assert.Contains("excede 20 caracteres", r.Errores[2]);
        Assert.Contains("'REPETIDA' está duplicado", r.Errores[3]);
        Assert.Empty(_db.Sql<string>("SELECT Clave FROM Cat_Materias"));
    }

    [Fact]
    public void ImportarMaterias_NombreDeOtraClaveEnBase_DeshaceTodo()
    {
        _db.Exec("INSERT INTO Cat_Materias (Clave, Nombre) VALUES ('MAT-01', 'MATEMÁTICAS')");

        // The second row's name matches the stored name of another key. The whole import is
        // undone, including the valid NEW-01, and a single uniqueness error is reported.
        var r = _svc.ImportarMaterias(Layout("Materias", ["NEW-01", "Nueva", ""], ["MAT-02", "matemáticas", ""]), false);

        Assert.False(r.Exitoso);
        Assert.Contains("Los nombres deben ser únicos", Assert.Single(r.Errores));
        Assert.Equal(["MAT-01"], _db.Sql<string>("SELECT Clave FROM Cat_Materias"));
    }

    [Fact]
    public void ImportarMaterias_PurgarVaciaPrimero()
    {
        _db.Exec("INSERT INTO Cat_Materias (Clave, Nombre) VALUES ('OLD-01', 'VIEJA')");

        var r = _svc.ImportarMaterias(Layout("Materias", ["NEW-01", "Nueva", ""]), true);

        Assert.True(r.Exitoso, string.Join("; ", r.Errores));
        Assert.Equal(["NEW-01"], _db.Sql<string>("SELECT Clave FROM Cat_Materias"));
    }

    [Fact]
    public void ImportarMaterias_PurgarConConceptosLigados_NoBorraNada()
    {
        _db.Exec("INSERT INTO Cat_Materias (Clave, Nombre) VALUES ('OLD-01', 'VIEJA')");
        // Links the new concept to subject id 1, the OLD-01 row, and that link is what blocks the
        // purge.
        new CatalogosService(_db.Contexto).GuardarConceptoPago(
            new ConceptoPago { Clave = "EXT", Descripcion = "Extraordinario", CostoBase = 100 }, [1]);

        var r = _svc.ImportarMaterias(Layout("Materias", ["NEW-01", "Nueva", ""]), true);

        Assert.False(r.Exitoso);
        Assert.StartsWith("No se puede purgar", Assert.Single(r.Errores));
        Assert.Equal(["OLD-01"], _db.Sql<string>("SELECT Clave FROM Cat_Materias"));
    }

    [Fact]
    public void ImportarConceptosPago_CargaActualizaPorClaveYLeeCostoYBanderas()
    {
        _db.Exec("INSERT INTO Cat_ConceptosPago (Clave, Descripcion, CostoBase, AplicaIVA) VALUES ('COL', 'Colegiatura', 1000, 0)");

        // "col" updates COL, and the cost "$1,250.50" is parsed despite its currency sign and
        // thousands separator. "Si" and "0" are read as flags, and an empty flag cell means false.
        // "ins" repeats INS, so the counts are 1 imported (INS) and 2 omitted.
        var r = _svc.ImportarConceptosPago(Layout("ConceptosPago",
            ["col", "Colegiatura mensual", "$1,250.50", "Si", ""],
            ["INS", "Inscripción", "500", "0", "1"],
            ["ins", "Otra", "1", "", ""]), false);

        Assert.True(r.Exitoso, string.Join("; ", r.Errores));
        Assert.Equal((1, 2), (r.FilasImportadas, r.FilasOmitidas));
        var c = _db.Sql<ConceptoPago>("SELECT * FROM Cat_ConceptosPago ORDER BY Clave");
        Assert.Equal(["COL", "INS"], c.Select(x => x.Clave));
        Assert.Equal(["COLEGIATURA MENSUAL", "INSCRIPCIÓN"], c.Select(x => x.Descripcion));
        Assert.Equal([1250.50m, 500m], c.Select(x => x.CostoBase));
        Assert.Equal([1, 0], c.Select(x => x.AplicaIVA));
        Assert.Equal([false, true], c.Select(x => x.RequiereMaterias));
    }

    [Fact]
    public void ImportarConceptosPago_FilasInvalidas_ReportaCadaUnaYNoCarga()
    {
        // Four rows and four errors: a missing key, a missing description, a cost that isn't a
        // number, and a negative cost. Each error message quotes the raw cost text.
        var r = _svc.ImportarConceptosPago(Layout("ConceptosPago",
            ["", "Sin clave", "10", "0", "0"],
            ["A", "", "10", "0", "0"],
            ["B", "Texto", "abc", "0", "0"],
            ["C", "Negativo", "-5", "0", "0"]), false);

        Assert.False(r.Exitoso);
        Assert.Equal(4, r.Errores.Count);
        Assert.Contains("'Clave' es obligatoria", r.Errores[0]);
        Assert.Contains("'Descripcion' es obligatoria", r.Errores[1]);
        Assert.Contains("'CostoBase' inválido ('abc')", r.Errores[2]);
        Assert.Contains("'CostoBase' inválido ('-5')", r.Errores[3]);
        Assert.Empty(_db.Sql<string>("SELECT Clave FROM Cat_ConceptosPago"));
    }

    [Fact]
    public void ImportarConceptosPago_PurgarVaciaPrimero()
    {
        _db.Exec("INSERT INTO Cat_ConceptosPago (Clave, Descripcion, CostoBase) VALUES ('OLD', 'Viejo', 1)");

        var r = _svc.ImportarConceptosPago(Layout("ConceptosPago", ["NEW", "Nuevo", "10", "0", "0"]), true);

        Assert.True(r.Exitoso, string.Join("; ", r.Errores));
        Assert.Equal(["NEW"], _db.Sql<string>("SELECT Clave FROM Cat_ConceptosPago"));
    }

    [Fact]
    public void ImportarConceptosPago_PurgarConRecibosEmitidos_NoBorraNada()
    {
        // Raw inserts into empty tables, so concept 1, student 1 and receipt 1 are the rows just
        // created; the receipt detail that references concept 1 is what blocks the purge.
        _db.Exec("INSERT INTO Cat_ConceptosPago (Clave, Descripcion, CostoBase) VALUES ('OLD', 'Viejo', 1)");
        _db.Exec("INSERT INTO Alumnos (Matricula, Nombres, Apellido1) VALUES ('A1', 'ANA', 'LOPEZ')");
        _db.Exec("INSERT INTO Recibos (Folio, IdAlumno, IdUsuario_Cajero, Total, UsuarioCreacionId) VALUES ('F1', 1, 3, 1, 3)");
        _db.Exec("INSERT INTO Detalle_Recibos (IdRecibo, IdConcepto, CostoUnitario, Subtotal) VALUES (1, 1, 1, 1)");

        var r = _svc.ImportarConceptosPago(Layout("ConceptosPago", ["NEW", "Nuevo", "10", "0", "0"]), true);

        Assert.False(r.Exitoso);
        Assert.StartsWith("No se puede purgar", Assert.Single(r.Errores));
        Assert.Equal(["OLD"], _db.Sql<string>("SELECT Clave FROM Cat_ConceptosPago"));
    }

    /// <summary>
    /// Builds an 11-cell row in the order of the students template; semester and group are always
    /// empty, and specialty and shift are optional.
    /// </summary>
    private static string[] Alumno(string matricula, string especialidad = "", string turno = "") =>
        [matricula, "Ana", "López", "Ruiz", "M", "01/02/2008", "CURP1", especialidad, turno, "", ""];

    [Fact]
    public void ImportarAlumnos_ColocaNombresYApellidosSegunElLayout()
    {
        var r = _svc.ImportarAlumnos(Layout("Alumnos", Alumno("a001")), false);

        Assert.True(r.Exitoso, string.Join("; ", r.Errores));
        var a = Assert.Single(_db.Sql<Alumno>("SELECT * FROM Alumnos"));
        // Checks that the first-name column and each surname column land in the matching fields,
        // uppercased along with the student id.
        Assert.Equal(("A001", "ANA", "LÓPEZ", "RUIZ"), (a.Matricula, a.Nombres, a.Apellido1, a.Apellido2));
    }

    [Fact]
    public void ImportarAlumnos_ResuelveYCreaCatalogosYActualizaPorMatricula()
    {
        // A003 already exists, with shift id 2.
        _db.Exec("INSERT INTO Alumnos (Matricula, Nombres, Apellido1, IdTurno) VALUES ('A003', 'X', 'Y', 2)");

        // "Sistemas" is new, so it is created once with a warning, and "sistemas" reuses it.
        // "matutino" resolves to the seeded shift id 1. "a003" updates the existing row, and
        // "a001" repeats an id already in the file, so its "Otra" is never created.
        var r = _svc.ImportarAlumnos(Layout("Alumnos",
            Alumno("A001", "Sistemas", "matutino"),
            Alumno("A002", "sistemas"),
            Alumno("a003"),
            Alumno("a001", "Otra")), false);

        Assert.True(r.Exitoso, string.Join("; ", r.Errores));
        Assert.Equal((2, 2), (r.FilasImportadas, r.FilasOmitidas));
        Assert.Single(r.Advertencias, a => a.Contains("creada automáticamente"));
        Assert.Equal(["SISTEMAS"], _db.Sql<string>("SELECT Nombre FROM Cat_Especialidad"));
        var a = _db.Sql<Alumno>("SELECT * FROM Alumnos ORDER BY Matricula");
        Assert.Equal(["A001", "A002", "A003"], a.Select(x => x.Matricula));
        Assert.Equal(new int?[] { 1, 1, null }, a.Select(x => x.IdEspecialidad));
        // The update of A003 leaves its shift null, so an empty cell overwrites the stored value.
        Assert.Equal(new int?[] { 1, null, null }, a.Select(x => x.IdTurno));
    }

    [Fact]
    public void ImportarAlumnos_FilasInvalidas_ReportaCadaUnaYNoCarga()
    {
        // The first row lacks only the student id, and the second has the id but no names, which
        // yields three errors in row order.
        var r = _svc.ImportarAlumnos(Layout("Alumnos",
            Alumno(""),
            ["A009", "", "", "", "", "", "", "", "", "", ""]), false);

        Assert.False(r.Exitoso);
        Assert.Equal(3, r.Errores.Count);
        Assert.Contains("'Matricula' es obligatoria", r.Errores[0]);
        Assert.Contains("'Nombres' es obligatorio", r.Errores[1]);
        Assert.Contains("'Apellido1' (Paterno) es obligatorio", r.Errores[2]);
        Assert.Empty(_db.Sql<string>("SELECT Matricula FROM Alumnos"));
    }

    [Fact]
    public void ImportarAlumnos_PurgarVaciaPrimero()
    {
        _db.Exec("INSERT INTO Alumnos (Matricula, Nombres, Apellido1) VALUES ('OLD', 'X', 'Y')");

        var r = _svc.ImportarAlumnos(Layout("Alumnos", Alumno("NEW")), true);

        Assert.True(r.Exitoso, string.Join("; ", r.Errores));
        Assert.Equal(["NEW"], _db.Sql<string>("SELECT Matricula FROM Alumnos"));
    }

    [Fact]
    public void ImportarAlumnos_PurgarConRecibos_NoBorraNada()
    {
        _db.Exec("INSERT INTO Alumnos (Matricula, Nombres, Apellido1) VALUES ('OLD', 'X', 'Y')");
        // A receipt referencing student 1 prevents the purge.
        _db.Exec("INSERT INTO Recibos (Folio, IdAlumno, IdUsuario_Cajero, Total, UsuarioCreacionId) VALUES ('F1', 1, 3, 1, 3)");

        var r = _svc.ImportarAlumnos(Layout("Alumnos", Alumno("NEW")), true);

        Assert.False(r.Exitoso);
        Assert.StartsWith("No se puede purgar", Assert.Single(r.Errores));
        Assert.Equal(["OLD"], _db.Sql<string>("SELECT Matricula FROM Alumnos"));
    }
}
