/*
 * Records school payment receipts ("Recibos") and their line items in SQLite through Dapper, and
 * reads them back. GenerarRecibo takes the next daily folio from GenerarFolio, stamps the times,
 * sums the lines into the total, and inserts the header and the lines inside one transaction.
 * AnularRecibo only sets Estatus to 'Cancelado' and leaves Activo untouched, so cancelled receipts
 * still appear in ObtenerRecibos. Every method opens and disposes its own connection from
 * AppDbContext.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cajas.Core.Data;
using Cajas.Core.Interfaces;
using Cajas.Core.Models;
using Microsoft.Data.Sqlite;
using Dapper;
using Microsoft.Extensions.Logging;

namespace Cajas.Core.Services
{
    public class CobroService : ICobroService
    {
        private readonly AppDbContext _context;
        private readonly ILogger<CobroService> _logger;

        public CobroService(AppDbContext context, ILogger<CobroService> logger)
        {
            _context = context;
            _logger = logger;
        }

        /// <summary>
        /// Builds the folio as "REC-yyyyMMdd-NNN" from the receipt with the highest IdRecibo that
        /// carries today's prefix. For example, a last folio ending in "-007" splits into three
        /// parts, 7 parses, and the result ends in "-008". If there is no receipt today, or the
        /// folio does not split into exactly three parts, numbering restarts at 001. D3 pads to at
        /// least three digits, so the number after 999 is 1000.
        /// </summary>
        public string GenerarFolio()
        {
            using var connection = _context.CreateConnection();
            var datePart = DateTime.Now.ToString("yyyyMMdd");
            var prefix = $"REC-{datePart}-";

            // Find the latest folio for today
            var lastFolio = connection.QueryFirstOrDefault<string>(@"
            SELECT Folio FROM Recibos WHERE Folio LIKE @Prefix ORDER BY IdRecibo DESC LIMIT 1",
                new { Prefix = prefix + "%" });

            int nextNum = 1;
            if (lastFolio != null)
            {
                var parts = lastFolio.Split('-');
                if (parts.Length == 3 && int.TryParse(parts[2], out int lastNum))
                {
                    nextNum = lastNum + 1;
                }
            }

            return $"{prefix}{nextNum:D3}";
        }

        /// <summary>
        /// Total is always recomputed from the lines' Subtotal values and overwrites any value the
        /// caller set; Cantidad and CostoUnitario are not checked against Subtotal. An empty list
        /// yields a receipt with Total 0 and no lines. On any failure the transaction rolls back
        /// and the exception is rethrown, so neither the header nor any line is kept.
        /// </summary>
        public Recibo GenerarRecibo(Recibo recibo, List<DetalleRecibo> detalle)
        {
            using var connection = _context.CreateConnection();
            using var transaction = connection.BeginTransaction();

            try
            {
                recibo.Folio = GenerarFolio();
                // Dates are stored as text in "yyyy-MM-dd HH:mm:ss" form, so string order matches
                // time order; the range comparisons here and in the corte service depend on this.
                recibo.FechaHora = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                recibo.FechaCreacion = recibo.FechaHora;
                recibo.Total = detalle.Sum(d => d.Subtotal);

                var sql = @"
                INSERT INTO Recibos (Folio, IdAlumno, IdUsuario_Cajero, FechaHora, Total, Estatus,
                    FechaCreacion, UsuarioCreacionId, Activo)
                VALUES (@Folio, @IdAlumno, @IdUsuario_Cajero, @FechaHora, @Total, @Estatus,
                    @FechaCreacion, @UsuarioCreacionId, 1);
                SELECT last_insert_rowid();";
                var reciboId = connection.QuerySingle<int>(sql, recibo, transaction);

                foreach (var item in detalle)
                {
                    // Each caller-supplied line object is mutated to carry the new header id
                    // before it is inserted.
                    item.IdRecibo = reciboId;
                    var detailSql = @"
                    INSERT INTO Detalle_Recibos (IdRecibo, IdConcepto, Cantidad, CostoUnitario, Subtotal, Notas)
                    VALUES (@IdRecibo, @IdConcepto, @Cantidad, @CostoUnitario, @Subtotal, @Notas)";
                    connection.Execute(detailSql, item, transaction);
                }

                transaction.Commit();
                recibo.IdRecibo = reciboId;

                _logger.LogInformation("Recibo created: {Folio} Total: {Total}", recibo.Folio, recibo.Total);
                return recibo;
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                _logger.LogError(ex, "Error creating recibo");
                throw;
            }
        }

        public void AnularRecibo(int idRecibo, int userId)
        {
            using var connection = _context.CreateConnection();
            var sql = @"
            UPDATE Recibos SET Estatus = 'Cancelado', FechaModificacion = datetime('now','localtime'),
                UsuarioModificacionId = @UserId
            WHERE IdRecibo = @Id";
            connection.Execute(sql, new { Id = idRecibo, UserId = userId });

            _logger.LogInformation("Recibo cancelled: {IdRecibo} by user {UserId}", idRecibo, userId);
        }

        public Recibo? ObtenerRecibo(int idRecibo)
        {
            using var connection = _context.CreateConnection();
            var sql = @"
            SELECT r.*, a.Matricula as AlumnoMatricula,
                   a.Nombres || ' ' || a.Apellido1 || ' ' || COALESCE(a.Apellido2, '') as AlumnoNombre,
                   u.Nombre as CajeroNombre
            FROM Recibos r
            JOIN Alumnos a ON r.IdAlumno = a.IdAlumno
            JOIN Cat_Usuarios u ON r.IdUsuario_Cajero = u.IdUsuario
            WHERE r.IdRecibo = @Id";

            // The joins are inner joins, so a receipt whose student or cashier row is missing
            // comes back as null. The lines are loaded only when a header is found.
            var recibo = connection.QueryFirstOrDefault<Recibo>(sql, new { Id = idRecibo });
            if (recibo != null)
            {
                var detailSql = @"
                SELECT d.*, c.Clave as ConceptoClave, c.Descripcion as ConceptoDescripcion
                FROM Detalle_Recibos d
                JOIN Cat_ConceptosPago c ON d.IdConcepto = c.IdConcepto
                WHERE d.IdRecibo = @Id";
                recibo.Detalles = connection.Query<DetalleRecibo>(detailSql, new { Id = idRecibo }).ToList();
            }

            return recibo;
        }

        public IEnumerable<Recibo> ObtenerRecibos(DateTime desde, DateTime hasta, int? cajeroId)
        {
            using var connection = _context.CreateConnection();
            var sql = @"SELECT r.*, a.Matricula as AlumnoMatricula,
                    a.Nombres || ' ' || a.Apellido1 || ' ' || COALESCE(a.Apellido2, '') as AlumnoNombre,
                    u.Nombre as CajeroNombre
                    FROM Recibos r
                    JOIN Alumnos a ON r.IdAlumno = a.IdAlumno
                    JOIN Cat_Usuarios u ON r.IdUsuario_Cajero = u.IdUsuario
                    WHERE r.FechaHora >= @Desde AND r.FechaHora <= @Hasta AND r.Activo = 1";

            var dp = new DynamicParameters();
            // The dates are widened to whole days, with desde starting at 00:00:00 and hasta
            // running through 23:59:59, and are compared as text against FechaHora. Only rows with
            // Activo = 1 are returned.
            dp.Add("Desde", desde.ToString("yyyy-MM-dd 00:00:00"));
            dp.Add("Hasta", hasta.ToString("yyyy-MM-dd 23:59:59"));

            if (cajeroId.HasValue)
            {
                sql += " AND r.IdUsuario_Cajero = @CajeroId";
                dp.Add("CajeroId", cajeroId.Value);
            }

            sql += " ORDER BY r.FechaHora DESC";
            return connection.Query<Recibo>(sql, dp);
        }
    }
}
