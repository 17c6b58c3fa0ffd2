/*
 * Builds the cashier's printable documents and one spreadsheet export: a PDF for a single receipt,
 * one for a cash cut, a price list, and a report of which students paid a given concept in a date
 * range, plus an Excel workbook from any DataTable. Each method that reads data opens its own
 * connection from the injected context, queries with Dapper, and then lays the rows out with
 * QuestPDF before returning the generated bytes. Most rows are dynamic, so columns are read by
 * name and cast. The institution name, address and logo path from the options appear in every PDF
 * header. ObtenerAdeudos only queries, and its result matches the input of GenerarAdeudosPdf,
 * which does no database access of its own.
 */
using System.Data;
using ClosedXML.Excel;
using Cajas.Core.Data;
using Cajas.Core.Helpers;
using Cajas.Core.Interfaces;
using Cajas.Core.Models;
using Cajas.Core.Options;
using Dapper;
using Microsoft.Extensions.Options;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Cajas.Core.Services;

public class ReporteService : IReporteService
{
    /// <summary>
    /// Connection source; each querying method opens and disposes its own connection, so no
    /// connection is held between calls.
    /// </summary>
    private readonly AppDbContext _context;
    /// <summary>
    /// Institution settings, read through Value at the start of each PDF method; LogoPath is
    /// combined with the application base directory.
    /// </summary>
    private readonly IOptions<InstitutionInfo> _institution;

    /// <summary>
    /// Runs once before the type is first used, so the QuestPDF license is already set before any
    /// GeneratePdf call in this class.
    /// </summary>
    static ReporteService()
    {
        QuestPDF.Settings.License = LicenseType.Community;
    }

    public ReporteService(AppDbContext context, IOptions<InstitutionInfo> institution)
    {
        _context = context;
        _institution = institution;
    }

    /// <summary>
    /// Renders one receipt by id: header data from the receipt joined to its student, cashier and
    /// catalogs, one table row per detail line, the total in figures and words, and a banner when
    /// the receipt is cancelled. Throws InvalidOperationException when no receipt has that id.
    /// </summary>
    public byte[] GenerarReciboPdf(int idRecibo)
    {
        using var conn = _context.CreateConnection();
        // The student and cashier joins are inner, so a receipt missing either row reads as not
        // found; the four catalog joins are left joins and leave those fields null, which print as
        // empty text.
        var recibo = conn.QueryFirstOrDefault("""
            SELECT r.Folio, r.FechaHora, r.Total, r.Estatus,
                   a.Matricula, a.Nombres, a.Apellido1, a.Apellido2,
                   u.Nombre as CajeroNombre,
                   e.Nombre as Especialidad, t.Nombre as Turno,
                   s.Nombre as Semestre, g.Nombre as Grupo
            FROM Recibos r
            JOIN Alumnos a ON r.IdAlumno = a.IdAlumno
            JOIN Cat_Usuarios u ON r.IdUsuario_Cajero = u.IdUsuario
            LEFT JOIN Cat_Especialidad e ON a.IdEspecialidad = e.IdEspecialidad
            LEFT JOIN Cat_Turno t ON a.IdTurno = t.IdTurno
            LEFT JOIN Cat_Semestre s ON a.IdSemestre = s.IdSemestre
            LEFT JOIN Cat_Grupo g ON a.IdGrupo = g.IdGrupo
            WHERE r.IdRecibo = @Id
            """, new { Id = idRecibo });

        // The check runs before the detail and catalog queries, so an unknown id stops after a
        // single query.
        if (recibo is null) throw new InvalidOperationException("Recibo no encontrado");

        var detalles = conn.Query("""
            SELECT c.Descripcion, d.Cantidad, d.CostoUnitario, d.Subtotal, d.Notas
            FROM Detalle_Recibos d
            JOIN Cat_ConceptosPago c ON d.IdConcepto = c.IdConcepto
            WHERE d.IdRecibo = @Id
            """, new { Id = idRecibo });

        var inst = _institution.Value;
        // The whole subject catalog is loaded once per receipt and is used only to split notes
        // that contain no line breaks.
        var allMaterias = conn.Query<string>("SELECT Nombre FROM Cat_Materias").ToList();

        var doc = Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(30);
                page.DefaultTextStyle(x => x.FontSize(10));

                page.Header().Row(row =>
                {
                    // A missing logo file is not an error: the image cell is skipped and the text
                    // column takes the full header width.
                    var logoPath = Path.Combine(AppContext.BaseDirectory, inst.LogoPath);
                    if (File.Exists(logoPath))
                    {
                        var logoBytes = File.ReadAllBytes(logoPath);
                        row.ConstantItem(70).Image(logoBytes);
                    }

                    row.RelativeItem().PaddingLeft(10).Column(col =>
                    {
                        col.Item().Text(inst.Name).Bold().FontSize(16);
                        col.Item().Text(inst.Address).FontSize(10);
                        col.Item().Text($"RECIBO DE PAGO - {recibo.Folio}").Bold().FontSize(14);
                    });
                });

                page.Content().Column(col =>
                {
                    col.Spacing(5);

                    col.Item().Row(row =>
                    {
                        row.RelativeItem().Text($"Folio: {recibo.Folio}").Bold();
                        // The date is printed as the query returns it, with no format string
                        // applied.
                        row.RelativeItem().AlignRight().Text($"Fecha: {recibo.FechaHora}");
                    });

                    col.Item().Text($"Cajero: {recibo.CajeroNombre}");

                    col.Item().LineHorizontal(1);

                    col.Item().Text("Datos del Alumno:").Bold().FontSize(12);
                    col.Item().Text($"Matrícula: {recibo.Matricula}");
                    col.Item().Text($"Nombre: {recibo.Nombres} {recibo.Apellido1} {recibo.Apellido2}");
                    col.Item().Text($"Especialidad: {recibo.Especialidad} | Turno: {recibo.Turno} | Semestre: {recibo.Semestre} | Grupo: {recibo.Grupo}");

                    col.Item().LineHorizontal(1);

                    col.Item().Text("Conceptos:").Bold().FontSize(12);
                    col.Item().Table(table =>
                    {
                        // Four columns in the width ratio 3:1:2:2; each detail adds exactly four
                        // cells plus an optional fifth that spans all four, so the rows stay
                        // aligned.
                        table.ColumnsDefinition(c =>
                        {
                            c.RelativeColumn(3);
                            c.RelativeColumn(1);
                            c.RelativeColumn(2);
                            c.RelativeColumn(2);
                        });

                        table.Header(header =>
                        {
                            header.Cell().Text("Descripción").Bold();
                            header.Cell().Text("Cant.").Bold();
                            header.Cell().Text("P.Unit.").Bold();
                            header.Cell().AlignRight().Text("Subtotal").Bold();
                        });

                        foreach (var d in detalles)
                        {
                            table.Cell().Text((string)d.Descripcion);
                            table.Cell().Text(((int)d.Cantidad).ToString());
                            // C2 formats with the current culture's currency symbol and two
                            // decimals.
                            table.Cell().Text(((decimal)d.CostoUnitario).ToString("C2"));
                            table.Cell().AlignRight().Text(((decimal)d.Subtotal).ToString("C2"));

                            // Segunda fila: notas con las materias, ocupando todo el ancho
                            var notas = (string)d.Notas;

                            // Blank or null notes add no extra row under the detail line.
                            if (!string.IsNullOrWhiteSpace(notas))
                            {
                                var materias = new List<string>();

                                // Si contiene '\n', está parseado correctamente en la BD
                                if (notas.Contains('\n'))
                                {
                                    // Empty lines are dropped; each remaining line becomes one
                                    // bullet after trimming.
                                    materias = notas.Split('\n', StringSplitOptions.RemoveEmptyEntries).ToList();
                                }
                                else
                                {
                                    // Busca coincidencias con el catálogo, para evitar cortes dentro de palabras
                                    var textoRestante = notas;
                                    // Example: with catalog names "Inglés I", "Física" and
                                    // "Inglés" and notes "Física, Inglés I", the longest name
                                    // "Inglés I" matches first and is cut out, leaving "Física, ";
                                    // "Física" matches next; "Inglés" no longer appears, so it is
                                    // not listed a second time.
                                    var encontradas = new List<string>();

                                    // Ordenamos el catálogo por longitud descendente para evitar falsos positivos (ej. "Inglés" antes que "I")
                                    foreach (var materia in allMaterias.OrderByDescending(m => m.Length))
                                    {
                                        // Contains compares ordinally and case-sensitively, so a
                                        // catalog name counts only when it appears with exactly
                                        // the same casing and accents.
                                        if (textoRestante.Contains(materia))
                                        {
                                            // Matches are collected in length order, "Inglés I"
                                            // then "Física" in the example; they are later sorted
                                            // by their index in the untouched notes, giving
                                            // "Física" then "Inglés I".
                                            encontradas.Add(materia);
                                            // Eliminamos ese match para no volverlo a contar (ej. si una materia contiene a otra)
                                            textoRestante = textoRestante.Replace(materia, "");
                                        }
                                    }

                                    // Reordenamos las materias en base a su aparición en la cadena original
                                    materias = encontradas.OrderBy(m => notas.IndexOf(m)).ToList();

                                    // Si no hubo coincidencias (ej. mayúsculas distintas o separadores distintos),
                                    // se cae al split por coma.
                                    if (materias.Count == 0)
                                    {
                                        // Example: "A, B" splits into "A" and " B"; the leading
                                        // space is removed by the Trim when the bullets are built.
                                        materias = notas.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
                                    }
                                }

                                // Each subject becomes an indented bullet line under a single
                                // heading, and all of them go into one cell.
                                var items = materias.Select(m => "    • " + m.Trim());
                                var materiasTexto = "  ▸ Materias:\n" + string.Join("\n", items);

                                // ColumnSpan(4) makes this cell fill a whole table row directly
                                // under its detail line.
                                table.Cell().ColumnSpan(4).PaddingLeft(10)
                                     .Text(materiasTexto)
                                     .FontSize(8)
                                     .Italic()
                                     .FontColor("#555555");
                            }
                        }
                    });

                    col.Item().LineHorizontal(1);

                    // The total comes from the stored receipt, not from summing the subtotals
                    // shown above, and the same value is written out in words on the next line.
                    col.Item().AlignRight().Text($"Total: {((decimal)recibo.Total).ToString("C2")}").Bold().FontSize(14);
                    col.Item().Text($"Son: {NumeroALetras.Convertir((decimal)recibo.Total)}").Italic();

                    // The status is compared as an exact string; only "Cancelado" adds the banner,
                    // and the receipt is still rendered in full.
                    if (recibo.Estatus == "Cancelado")
                    {
                        col.Item().Text("** RECIBO CANCELADO **").Bold().FontColor("#FF0000");
                    }
                });

                page.Footer().AlignCenter().Text(x =>
                {
                    // The timestamp is the local time at which the PDF is generated, not the time
                    // of the receipt.
                    x.Span($"Documento generado el {DateTime.Now:dd/MM/yyyy HH:mm}").FontSize(8);
                });
            });
        });

        // GeneratePdf renders the whole document in memory and returns its bytes.
        return doc.GeneratePdf();
    }

    /// <summary>
    /// Renders a cash cut report: the cut's stored figures, then every paid, active receipt by the
    /// same cashier between the cut's opening and closing times, followed by the count and sum of
    /// those receipts. Throws InvalidOperationException for an unknown cut id.
    /// </summary>
    public byte[] GenerarReporteCortePdf(int idCorte)
    {
        using var conn = _context.CreateConnection();
        var corte = conn.QueryFirstOrDefault("""
            SELECT c.*, u.Nombre as CajeroNombre
            FROM CortesCaja c JOIN Cat_Usuarios u ON c.IdUsuario_Cajero = u.IdUsuario
            WHERE c.IdCorte = @Id
            """, new { Id = idCorte });

        if (corte is null) throw new InvalidOperationException("Corte no encontrado");

        // Receipts are bounded by the cut's stored start and close values; an open cut with no
        // close time uses SQLite's current local time instead, so its list keeps growing until the
        // cut is closed. Cancelled or inactive receipts never appear.
        var detalle = conn.Query("""
            SELECT r.Folio, r.Total,
                   a.Matricula, a.Nombres || ' ' || a.Apellido1 || ' ' || COALESCE(a.Apellido2,'') as AlumnoNombre,
                   COALESCE(g.Nombre,'-') as Grupo, COALESCE(s.Nombre,'-') as Semestre,
                   COALESCE(e.Nombre,'-') as Especialidad
            FROM Recibos r
            JOIN Alumnos a ON r.IdAlumno = a.IdAlumno
            LEFT JOIN Cat_Grupo g ON a.IdGrupo = g.IdGrupo
            LEFT JOIN Cat_Semestre s ON a.IdSemestre = s.IdSemestre
            LEFT JOIN Cat_Especialidad e ON a.IdEspecialidad = e.IdEspecialidad
            WHERE r.IdUsuario_Cajero = @CajeroId
              AND r.FechaHora >= @FechaInicio
              AND r.FechaHora <= COALESCE(@FechaCorte, datetime('now','localtime'))
              AND r.Estatus = 'Pagado' AND r.Activo = 1
            ORDER BY r.FechaHora
            """, new
        {
            CajeroId = (int)corte.IdUsuario_Cajero,
            FechaInicio = (string)corte.FechaInicio,
            FechaCorte = corte.FechaCorte is not null ? (string)corte.FechaCorte : (string?)null
        });

        // The rows are materialized once because they feed both the total and the table.
        var detalleList = detalle.ToList();
        // This is the sum of the listed receipts only; it is computed here and printed apart from
        // the cut's stored MontoCalculado, so the two figures can differ.
        var totalCorte = detalleList.Sum(d => (decimal)d.Total);
        var inst = _institution.Value;

        var doc = Document.Create(container =>
        {
            container.Page(page =>
            {
                // Landscape page to fit the seven receipt columns.
                page.Size(PageSizes.A4.Landscape());
                page.Margin(20);
                page.DefaultTextStyle(x => x.FontSize(8));

                page.Header().Row(row =>
                {
                    var logoPath = Path.Combine(AppContext.BaseDirectory, inst.LogoPath);
                    if (File.Exists(logoPath))
                    {
                        var logoBytes = File.ReadAllBytes(logoPath);
                        row.ConstantItem(50).Image(logoBytes);
                    }

                    row.RelativeItem().PaddingLeft(10).Column(col =>
                    {
                        col.Item().Text(inst.Name).Bold().FontSize(14);
                        col.Item().Text(inst.Address).FontSize(9);
                        col.Item().Text($"REPORTE DE CORTE DE CAJA #{corte.IdCorte}").Bold().FontSize(12);
                    });
                });

                page.Content().Column(col =>
                {
                    col.Spacing(4);

                    col.Item().LineHorizontal(0.5f);
                    col.Item().Row(r =>
                    {
                        r.RelativeItem().Text($"Cajero: {corte.CajeroNombre}");
                        r.RelativeItem().Text($"Apertura: {corte.FechaInicio}");
                        // Nullable fields fall back to labels: a missing close time prints
                        // "Pendiente" and a missing status prints "Abierto".
                        r.RelativeItem().Text($"Cierre: {(string?)corte.FechaCorte ?? "Pendiente"}");
                    });

                    col.Item().Row(r =>
                    {
                        // Null amounts print as zero in currency format rather than as empty text.
                        r.RelativeItem().Text($"Fondo apertura: {(decimal?)corte.FondoApertura ?? 0:C2}");
                        r.RelativeItem().Text($"Calculado: {(decimal?)corte.MontoCalculado ?? 0:C2}");
                        r.RelativeItem().Text($"Declarado: {(decimal?)corte.MontoDeclarado ?? 0:C2}");
                    });

                    col.Item().Row(r =>
                    {
                        r.RelativeItem().Text($"Diferencia: {(decimal?)corte.Diferencia ?? 0:C2}");
                        r.RelativeItem().Text($"Estatus: {(string?)corte.Estatus ?? "Abierto"}");
                    });

                    var obs = (string?)corte.Observaciones;
                    // The observations row appears only when there is non-blank text.
                    if (!string.IsNullOrWhiteSpace(obs))
                    {
                        col.Item().Row(r => r.RelativeItem().Text($"Observaciones: {obs}"));
                    }

                    col.Item().LineHorizontal(0.5f);

                    col.Item().Table(table =>
                    {
                        // Seven columns, six of them fixed in points and the student name taking
                        // the remaining width; each receipt writes exactly seven cells.
                        table.ColumnsDefinition(c =>
                        {
                            c.ConstantColumn(50);
                            c.ConstantColumn(70);
                            c.RelativeColumn(2);
                            c.ConstantColumn(50);
                            c.ConstantColumn(50);
                            c.ConstantColumn(80);
                            c.ConstantColumn(70);
                        });

                        table.Header(header =>
                        {
                            header.Cell().Text("Folio").Bold();
                            header.Cell().Text("Matrícula").Bold();
                            header.Cell().Text("Alumno").Bold();
                            header.Cell().Text("Grupo").Bold();
                            header.Cell().Text("Sem.").Bold();
                            header.Cell().Text("Especialidad").Bold();
                            header.Cell().AlignRight().Text("Importe").Bold();
                        });

                        foreach (var d in detalleList)
                        {
                            // Name, group, semester and specialty arrive pre-built from the query,
                            // with '-' for missing catalog entries and an empty string for a
                            // missing second surname.
                            table.Cell().Text((string)d.Folio);
                            table.Cell().Text((string)d.Matricula);
                            table.Cell().Text((string)d.AlumnoNombre);
                            table.Cell().Text((string)d.Grupo);
                            table.Cell().Text((string)d.Semestre);
                            table.Cell().Text((string)d.Especialidad);
                            table.Cell().AlignRight().Text(((decimal)d.Total).ToString("C2"));
                        }
                    });

                    col.Item().LineHorizontal(0.5f);
                    col.Item().AlignRight().Text($"Total de recibos: {detalleList.Count}").Bold();
                    col.Item().AlignRight().Text($"Importe total: {totalCorte:C2}").Bold().FontSize(12);
                    // Example: three receipts of 100.00, 250.50 and 49.50 give a count of 3 and an
                    // importe of 400.00, and that same 400.00 is the amount written out in words.
                    col.Item().AlignRight().Text($"Son: {NumeroALetras.Convertir(totalCorte)}").Italic();
                });

                page.Footer().AlignCenter().Text(x =>
                {
                    // The footer's user is the cut's cashier from the query, not whoever prints
                    // the report.
                    x.Span($"Impreso: {DateTime.Now:dd/MM/yyyy HH:mm} | Usuario: {corte.CajeroNombre} | Corte #{corte.IdCorte}").FontSize(7);
                });
            });
        });

        return doc.GeneratePdf();
    }

    /// <summary>
    /// Lists the payment concepts ordered by Clave, with base price and whether IVA applies; the
    /// query has no WHERE clause, so every row of the catalog is printed.
    /// </summary>
    public byte[] GenerarListaPreciosPdf()
    {
        using var conn = _context.CreateConnection();
        var conceptos = conn.Query("SELECT * FROM Cat_ConceptosPago ORDER BY Clave").ToList();
        var inst = _institution.Value;

        var doc = Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(20);
                page.DefaultTextStyle(x => x.FontSize(8));

                page.Header().Row(row =>
                {
                    var logoPath = Path.Combine(AppContext.BaseDirectory, inst.LogoPath);
                    if (File.Exists(logoPath))
                    {
                        var logoBytes = File.ReadAllBytes(logoPath);
                        row.ConstantItem(60).Image(logoBytes);
                    }

                    row.RelativeItem().PaddingLeft(10).Column(col =>
                    {
                        col.Item().Text(inst.Name).Bold().FontSize(16);
                        col.Item().Text(inst.Address).FontSize(10);
                        col.Item().Text("LISTA DE PRECIOS").Bold().FontSize(14);
                    });
                });

                page.Content().Column(col =>
                {
                    col.Spacing(5);

                    col.Item().LineHorizontal(0.5f);

                    col.Item().Table(table =>
                    {
                        table.ColumnsDefinition(c =>
                        {
                            // Fixed key column, description taking the remaining width, then fixed
                            // price and IVA columns.
                            c.ConstantColumn(55);
                            c.RelativeColumn(1);
                            c.ConstantColumn(90);
                            c.ConstantColumn(50);
                        });

                        table.Header(header =>
                        {
                            header.Cell().Text("Clave").Bold().FontSize(8);
                            header.Cell().Text("Concepto").Bold().FontSize(8);
                            header.Cell().AlignRight().Text("Precio").Bold().FontSize(8);
                            header.Cell().Text("IVA").Bold().FontSize(8);
                        });

                        foreach (var c in conceptos)
                        {
                            table.Cell().Text((string)c.Clave).FontSize(7);
                            table.Cell().Text((string)c.Descripcion).FontSize(7);
                            table.Cell().AlignRight().Text(((decimal)c.CostoBase).ToString("C2")).FontSize(7);
                            // AplicaIVA is read as an integer flag: 1 prints "Sí" and any other
                            // value prints "No".
                            table.Cell().Text(((int)c.AplicaIVA) == 1 ? "Sí" : "No").FontSize(7);
                        }
                    });

                    col.Item().LineHorizontal(0.5f);
                });

                page.Footer().AlignCenter().Text(x => x.Span($"Impreso: {DateTime.Now:dd/MM/yyyy HH:mm}").FontSize(8));
            });
        });

        return doc.GeneratePdf();
    }

    /// <summary>
    /// Writes a DataTable into a single sheet named Reporte, with bold column names on row 1 and
    /// data from row 2, then fits the column widths and returns the saved workbook bytes. A table
    /// with no rows yields only the header row.
    /// </summary>
    public byte[] ExportarExcel(DataTable datos)
    {
        using var wbook = new XLWorkbook();
        var ws = wbook.Worksheets.Add("Reporte");

        for (int c = 0; c < datos.Columns.Count; c++)
        {
            // ClosedXML cells are 1-based, hence c + 1 here and r + 2 below, which also skips the
            // header row.
            ws.Cell(1, c + 1).Value = datos.Columns[c].ColumnName;
            ws.Cell(1, c + 1).Style.Font.Bold = true;
        }

        for (int r = 0; r < datos.Rows.Count; r++)
        {
            for (int c = 0; c < datos.Columns.Count; c++)
            {
                var cell = ws.Cell(r + 2, c + 1);
                var val = datos.Rows[r][c];

                // Only decimal, double and float become numbers with a two-decimal thousands
                // format; integers, dates and everything else are written as text. Example:
                // decimal 1234.5 is stored as the number 1234.5 and displayed as 1,234.50.
                if (val is decimal || val is double || val is float)
                {
                    cell.Value = Convert.ToDouble(val);
                    cell.Style.NumberFormat.Format = "#,##0.00";
                }
                else
                {
                    // A DBNull value becomes an empty string through ToString, and the null check
                    // covers a plain null.
                    cell.Value = val?.ToString() ?? "";
                }
            }
        }

        // Fitting runs after every value is written, so the widths reflect the data and not only
        // the headers.
        ws.Columns().AdjustToContents();

        using var ms = new MemoryStream();
        // ToArray returns the whole stream content whatever the current position, and the stream
        // and workbook are both disposed when the method returns.
        wbook.SaveAs(ms);
        return ms.ToArray();
    }

    // =========================================================
    //  ADEUDOS
    // =========================================================
    public IEnumerable<AdeudoAlumno> ObtenerAdeudos(
        int idConcepto,
        DateTime desde,
        DateTime hasta,
        int? cajeroId = null)
    {
        // Lists every active student and whether they have a paid receipt line for the given
        // concept within the day range, optionally limited to one cashier. Dapper's default
        // buffered Query reads all rows before the connection is disposed at method exit.
        using var conn = _context.CreateConnection();

        // Normalizar fechas para comparación de texto en SQLite
        var desdeStr = desde.Date.ToString("yyyy-MM-dd") + " 00:00:00";
        // Times of day are dropped, so the range runs from 00:00:00 on the first day to 23:59:59
        // on the last and includes both end days; zero-padded year-month-day text sorts in date
        // order.
        var hastaStr = hasta.Date.ToString("yyyy-MM-dd") + " 23:59:59";

        // Both variants keep only active receipts; the cashier condition and its @CajeroId
        // parameter are added together, so the SQL never names a parameter that was not supplied.
        var cajeroFilter = cajeroId.HasValue
            ? "AND r2.Activo      = 1 AND r2.IdUsuario_Cajero = @CajeroId"
            : "AND r2.Activo      = 1";

        // The left join keeps students with no matching payment, who come out with null receipt
        // fields and status Pendiente, while a student with several matching lines appears once
        // per line. The only interpolated text is one of the two fixed filters above. Sorting
        // Estatus descending puts Pendiente before Pagado, then by surnames and names.
        var sql = $"""
            SELECT
                a.Matricula,
                TRIM(a.Nombres || ' ' || a.Apellido1 || ' ' || COALESCE(a.Apellido2,'')) AS NombreCompleto,
                COALESCE(e.Nombre, '-') AS Especialidad,
                COALESCE(s.Nombre, '-') AS Semestre,
                COALESCE(g.Nombre, '-') AS Grupo,
                CASE WHEN pag.IdRecibo IS NOT NULL THEN 'Pagado' ELSE 'Pendiente' END AS Estatus,
                pag.IdRecibo,
                pag.Folio,
                pag.FechaHora AS FechaPago,
                pag.Subtotal  AS MontoPagado,
                pag.Notas     AS MateriasPagadas
            FROM Alumnos a
            LEFT JOIN Cat_Especialidad e ON a.IdEspecialidad = e.IdEspecialidad
            LEFT JOIN Cat_Semestre     s ON a.IdSemestre     = s.IdSemestre
            LEFT JOIN Cat_Grupo        g ON a.IdGrupo        = g.IdGrupo
            LEFT JOIN (
                SELECT r2.IdAlumno, r2.IdRecibo, r2.Folio, r2.FechaHora,
                       dr2.Subtotal, dr2.Notas
                FROM Detalle_Recibos dr2
                JOIN Recibos r2 ON dr2.IdRecibo = r2.IdRecibo
                WHERE dr2.IdConcepto = @IdConcepto
                  AND r2.FechaHora  >= @Desde
                  AND r2.FechaHora  <= @Hasta
                  AND r2.Estatus     = 'Pagado'
                  {cajeroFilter}
            ) pag ON pag.IdAlumno = a.IdAlumno
            WHERE a.Activo = 1
            ORDER BY Estatus DESC, a.Apellido1, a.Apellido2, a.Nombres
            """;

        // All caller values travel as parameters; only the fixed filter text is spliced into the
        // SQL.
        var p = new DynamicParameters();
        p.Add("IdConcepto", idConcepto);
        p.Add("Desde", desdeStr);
        p.Add("Hasta", hastaStr);
        if (cajeroId.HasValue) p.Add("CajeroId", cajeroId.Value);

        return conn.Query<AdeudoAlumno>(sql, p);
    }

    public byte[] GenerarAdeudosPdf(
        IEnumerable<AdeudoAlumno> datos,
        string concepto,
        DateTime desde,
        DateTime hasta)
    {
        // Draws the list from ObtenerAdeudos as a landscape table with counts per status and the
        // amount collected, without touching the database. The input is enumerated once into a
        // list, so the counts, the sum and the rows all see the same data.
        var inst      = _institution.Value;
        var lista     = datos.ToList();
        var pagados   = lista.Count(x => x.EsPagado);
        var pendientes = lista.Count(x => !x.EsPagado);
        // Only paid rows count toward the amount, and a null MontoPagado adds zero. Example: two
        // paid rows of 300 and 150 plus one pending row give pagados 2, pendientes 1 and a
        // collected amount of 450.
        var totalMonto = lista.Where(x => x.EsPagado).Sum(x => x.MontoPagado ?? 0);

        var doc = Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4.Landscape());
                page.Margin(18);
                page.DefaultTextStyle(x => x.FontSize(8));

                // ── Encabezado ────────────────────────────────
                page.Header().Row(row =>
                {
                    var logoPath = Path.Combine(AppContext.BaseDirectory, inst.LogoPath);
                    if (File.Exists(logoPath))
                    {
                        var bytes = File.ReadAllBytes(logoPath);
                        row.ConstantItem(50).Image(bytes);
                    }

                    row.RelativeItem().PaddingLeft(10).Column(col =>
                    {
                        col.Item().Text(inst.Name).Bold().FontSize(14);
                        col.Item().Text(inst.Address).FontSize(9);
                        col.Item().Text("REPORTE DE ADEUDOS POR CONCEPTO").Bold().FontSize(12);
                        col.Item().Text($"Concepto: {concepto}   |   Periodo: {desde:dd/MM/yyyy} – {hasta:dd/MM/yyyy}")
                           .FontSize(9);
                    });

                    // A fixed-width summary block to the right of the title repeats the counts and
                    // the amount.
                    row.ConstantItem(170).AlignRight().Column(col =>
                    {
                        col.Item().Text($"Total alumnos: {lista.Count}").Bold();
                        col.Item().Text($"Pagados: {pagados}").Bold().FontColor("#1B7A3C");
                        col.Item().Text($"Pendientes: {pendientes}").Bold().FontColor("#B71C1C");
                        col.Item().Text($"Monto cobrado: {totalMonto:C2}").Bold();
                    });
                });

                // ── Contenido tabla ───────────────────────────
                page.Content().PaddingTop(6).Column(col =>
                {
                    col.Item().LineHorizontal(0.5f);

                    col.Item().Table(table =>
                    {
                        // Ten columns; the header loop and each data row both emit exactly ten
                        // cells in this order.
                        table.ColumnsDefinition(c =>
                        {
                            c.ConstantColumn(58);   // Matrícula
                            c.RelativeColumn(2.5f); // Nombre
                            c.RelativeColumn(1.4f); // Especialidad
                            c.ConstantColumn(42);   // Semestre
                            c.ConstantColumn(36);   // Grupo
                            c.ConstantColumn(52);   // Estatus
                            c.ConstantColumn(52);   // Folio
                            c.ConstantColumn(68);   // Fecha pago
                            c.ConstantColumn(52);   // Monto
                            c.RelativeColumn(2);    // Materias
                        });

                        // Encabezado
                        table.Header(header =>
                        {
                            foreach (var h in new[] { "Matrícula", "Nombre completo",
                                                       "Especialidad", "Sem.", "Grp.",
                                                       "Estatus", "Folio", "Fecha pago",
                                                       "Monto", "Materias" })
                            {
                                header.Cell()
                                      .Background("#1565C0")
                                      .Padding(3)
                                      .Text(h).Bold().FontSize(7)
                                      .FontColor("#FFFFFF");
                            }
                        });

                        // Filas con zebra por estatus
                        bool zebra = false;
                        foreach (var a in lista)
                        {
                            // The alternating flag shades every other row, and the status chooses
                            // between the paid pair and the pending pair; the flag flips after
                            // every row whatever its status.
                            var rowBg  = zebra  ? (a.EsPagado ? "#E8F5E9" : "#FFEBEE")
                                                 : (a.EsPagado ? "#F1F8F1" : "#FFF5F5");
                            zebra = !zebra;

                            var statusColor = a.EsPagado ? "#1B5E20" : "#B71C1C";

                            // Local helper that captures this row's background and status colour;
                            // each call appends the next cell of the row.
                            void Cell(string txt, bool right = false)
                            {
                                var cell = table.Cell().Background(rowBg).Padding(2);
                                if (right)
                                    cell.AlignRight().Text(txt).FontSize(7).FontColor(statusColor);
                                else
                                    cell.Text(txt).FontSize(7).FontColor(statusColor);
                            }

                            Cell(a.Matricula);
                            Cell(a.NombreCompleto);
                            Cell(a.Especialidad);
                            Cell(a.Semestre);
                            Cell(a.Grupo);
                            // Estatus is written directly instead of through Cell because it alone
                            // is bold.
                            table.Cell().Background(rowBg).Padding(2)
                                 .Text(a.Estatus).Bold().FontSize(7).FontColor(statusColor);
                            // Missing payment fields, as on pending rows, print a dash instead of
                            // blank text.
                            Cell(a.Folio ?? "—");
                            Cell(a.FechaPago ?? "—");
                            // MontoTexto is printed as given and aligned to the right.
                            Cell(a.MontoTexto, right: true);
                            Cell(a.MateriasPagadas ?? "—");
                        }
                    });

                    col.Item().LineHorizontal(0.5f);

                    // Totales
                    col.Item().AlignRight().Text(
                        $"Pagados: {pagados}  |  Pendientes: {pendientes}  |  Total alumnos: {lista.Count}  |  Monto cobrado: {totalMonto:C2}")
                        .Bold().FontSize(8);
                });

                // ── Pie ───────────────────────────────────────
                page.Footer().AlignCenter().Text(x =>
                    x.Span($"Impreso: {DateTime.Now:dd/MM/yyyy HH:mm}   |   {inst.Name}")
                     .FontSize(7));
            });
        });

        return doc.GeneratePdf();
    }
}
