/*
 * Manages cash-register shifts ("cortes") for each cashier in the CortesCaja table, whose Estatus
 * moves from 'Abierto' to 'Cerrado' and, after a supervisor reopens it, to 'Reabierto'. AbrirCorte
 * starts a shift, CerrarCorte compares the declared cash against paid receipts since FechaInicio,
 * and ReabrirCorte replaces a closed shift with a fresh open one. Each state change is written to
 * the audit service and the logger, then the row is read again through ObtenerPorId so callers get
 * it with CajeroNombre joined in. The read methods select receipts by cashier and time window,
 * comparing against the text timestamps written by the receipt service.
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
    public class CorteCajaService : ICorteCajaService
    {
        private readonly AppDbContext _context;
        /// <summary>
        /// Audit trail that gets one Registrar call for each open, reopen and close, along with the
        /// acting user id.
        /// </summary>
        private readonly IBitacoraService _bitacora;
        private readonly ILogger<CorteCajaService> _logger;

        public CorteCajaService(AppDbContext context,
            IBitacoraService bitacora,
            ILogger<CorteCajaService> logger)
        {
            _context = context;
            _bitacora = bitacora;
            _logger = logger;
        }

        /// <summary>
        /// Repeated calls for a cashier who already has an open shift return that shift unchanged
        /// and ignore the fondoApertura and observaciones passed in. A shift closed today, matched
        /// by the date prefix of FechaCorte, blocks a new opening with InvalidOperationException.
        /// Shifts marked 'Reabierto' do not block, so ReabrirCorte is the way an open shift is
        /// obtained again on the same day.
        /// </summary>
        public CorteCaja AbrirCorte(int userId, decimal fondoApertura = 0, string? observaciones = null)
        {
            using var connection = _context.CreateConnection();

            // Verificar si ya existe un corte abierto por este usuario
            var existing = connection.QueryFirstOrDefault<CorteCaja>(
                "SELECT * FROM CortesCaja WHERE IdUsuario_Cajero = @UserId AND Estatus = 'Abierto'",
                new { UserId = userId });
            if (existing != null)
            {
                return ObtenerPorId(existing.IdCorte)!; // Retornar corte existente en lugar de crear duplicado
            }

            // Verificar que no haya un corte cerrado el mismo dia sin reabrir
            var hoy = DateTime.Now.ToString("yyyy-MM-dd");
            var cerradoHoy = connection.QueryFirstOrDefault<CorteCaja>(
                "SELECT * FROM CortesCaja WHERE IdUsuario_Cajero = @UserId AND FechaCorte LIKE @Hoy AND Estatus = 'Cerrado' LIMIT 1",
                new { UserId = userId, Hoy = hoy + "%" });
            if (cerradoHoy != null)
            {
                throw new InvalidOperationException("Ya existe un corte cerrado el dia de hoy. Contacte al supervisor para reabrirlo.");
            }

            var sql = @"
            INSERT INTO CortesCaja (IdUsuario_Cajero, FechaInicio, Estatus, FondoApertura, Observaciones)
            VALUES (@UserId, datetime('now','localtime'), 'Abierto', @Fondo, @Obs);
            SELECT last_insert_rowid();";

            var id = connection.QuerySingle<int>(sql, new { UserId = userId, Fondo = fondoApertura, Obs = observaciones });

            _bitacora.Registrar("AperturaCorte", $"Corte #{id} abierto. Fondo={fondoApertura:C2}", userId, observaciones);
            _logger.LogInformation("Corte abierto: #{Id} por usuario {UserId}, fondo={Fondo}", id, userId, fondoApertura);

            return ObtenerPorId(id)!;
        }

        /// <summary>
        /// Only a 'Cerrado' shift can be reopened. The original row is kept as 'Reabierto', and a
        /// new open shift is inserted for the original cashier, not the supervisor, with the same
        /// fondo and a start time of now. Receipts taken before the new FechaInicio therefore fall
        /// outside the new shift's total, and the supervisor id appears only in the audit entry.
        /// </summary>
        public CorteCaja ReabrirCorte(int corteId, int userIdSupervisor)
        {
            using var connection = _context.CreateConnection();

            // Verificar que el corte existe y esta cerrado
            var corte = connection.QueryFirstOrDefault<CorteCaja>(
                "SELECT * FROM CortesCaja WHERE IdCorte = @Id AND Estatus = 'Cerrado'",
                new { Id = corteId });
            if (corte == null)
                throw new InvalidOperationException("El corte no existe o no esta cerrado.");

            // Marcar el corte original como 'Reabierto'
            connection.Execute("UPDATE CortesCaja SET Estatus = 'Reabierto' WHERE IdCorte = @Id", new { Id = corteId });

            // Crear un nuevo corte abierto a partir de ahora con el mismo fondo
            var sql = @"
            INSERT INTO CortesCaja (IdUsuario_Cajero, FechaInicio, Estatus, FondoApertura, Observaciones)
            VALUES (@UserId, datetime('now','localtime'), 'Abierto', @Fondo,
                COALESCE(@ObsOld, '') || ' [Reapertura del corte ' || @CorteOrig || ']');
            SELECT last_insert_rowid();";

            // With old observations "Fondo extra" and corte 5, the new row reads "Fondo extra
            // [Reapertura del corte 5]"; with no old observations, it starts with the leading
            // space.
            var newId = connection.QuerySingle<int>(sql, new
            {
                UserId = corte.IdUsuario_Cajero,
                Fondo = corte.FondoApertura ?? 0,
                ObsOld = corte.Observaciones ?? "",
                CorteOrig = corteId
            });

            _bitacora.Registrar("ReaperturaCorte",
                $"Corte #{corteId} reabierto como #{newId} por supervisor #{userIdSupervisor}",
                userIdSupervisor, $"CorteOriginal={corteId},NuevoCorte={newId}");
            _logger.LogInformation("Corte #{OldId} reabierto como #{NewId} por supervisor {SupId}", corteId, newId, userIdSupervisor);

            return ObtenerPorId(newId)!;
        }

        /// <summary>
        /// MontoCalculado stores only the total of paid receipts, while Diferencia also counts the
        /// opening fund. For example, fondo 500, receipts 1200 and 1650 declared give Diferencia =
        /// 1650 - 1700 = -50, a shortfall; a positive value means a surplus.
        /// </summary>
        public CorteCaja CerrarCorte(int corteId, decimal montoDeclarado, string? observaciones = null)
        {
            using var connection = _context.CreateConnection();
            var corte = connection.QueryFirstOrDefault<CorteCaja>(
                "SELECT * FROM CortesCaja WHERE IdCorte = @Id", new { Id = corteId });
            if (corte == null)
                throw new InvalidOperationException("Corte no encontrado");

            // Total de recibos pagados del cajero desde el inicio del corte
            var total = connection.QuerySingle<decimal>(@"
            SELECT COALESCE(SUM(Total), 0) FROM Recibos
            WHERE IdUsuario_Cajero = @UserId AND Estatus = 'Pagado'
              AND FechaHora >= @Inicio AND FechaHora <= datetime('now','localtime')
              AND Activo = 1",
                new { UserId = corte.IdUsuario_Cajero, Inicio = corte.FechaInicio });

            var fondo = corte.FondoApertura ?? 0;
            var diferencia = montoDeclarado - (total + fondo);

            // Append close observation instead of overwriting
            var cajObs = string.IsNullOrWhiteSpace(observaciones) ? corte.Observaciones
                : string.IsNullOrWhiteSpace(corte.Observaciones) ? observaciones
                : corte.Observaciones + " | Cierre: " + observaciones;

            var sql = @"
            UPDATE CortesCaja SET FechaCorte = datetime('now','localtime'),
                MontoCalculado = @Total, MontoDeclarado = @Declarado,
                Diferencia = @Diferencia, Estatus = 'Cerrado',
                Observaciones = @Obs
            WHERE IdCorte = @Id";

            connection.Execute(sql, new
            {
                Id = corteId,
                Total = total,
                Declarado = montoDeclarado,
                Diferencia = diferencia,
                Obs = cajObs
            });

            _bitacora.Registrar("CierreCorte",
                $"Corte #{corteId} cerrado. Calc={total:C2}, Decl={montoDeclarado:C2}, Fondo={fondo:C2}, Dif={diferencia:C2}",
                corte.IdUsuario_Cajero, observaciones);
            _logger.LogInformation("Corte #{Id} cerrado. Tot={Total}, Decl={Dec}, Fondo={Fondo}, Dif={Dif}",
                corteId, total, montoDeclarado, fondo, diferencia);

            return ObtenerPorId(corteId)!;
        }

        /// <summary>
        /// Returns the cashier's open shift, or null when none is open; the inner join on
        /// Cat_Usuarios also gives null if the user row is missing.
        /// </summary>
        public CorteCaja? ObtenerCorteActual(int userId)
        {
            using var connection = _context.CreateConnection();
            return connection.QueryFirstOrDefault<CorteCaja>(@"
            SELECT c.*, u.Nombre as CajeroNombre FROM CortesCaja c
            JOIN Cat_Usuarios u ON c.IdUsuario_Cajero = u.IdUsuario
            WHERE c.IdUsuario_Cajero = @UserId AND c.Estatus = 'Abierto'",
                new { UserId = userId });
        }

        /// <summary>
        /// Every mutating method calls this to build its return value, and applies the
        /// null-forgiving operator because the row was just written or read.
        /// </summary>
        public CorteCaja? ObtenerPorId(int id)
        {
            using var connection = _context.CreateConnection();
            return connection.QueryFirstOrDefault<CorteCaja>(@"
            SELECT c.*, u.Nombre as CajeroNombre FROM CortesCaja c
            JOIN Cat_Usuarios u ON c.IdUsuario_Cajero = u.IdUsuario
            WHERE c.IdCorte = @Id", new { Id = id });
        }

        public IEnumerable<CorteCaja> ObtenerHistorial(int? userId, DateTime? desde = null, DateTime? hasta = null)
        {
            using var connection = _context.CreateConnection();
            // WHERE 1=1 lets each optional filter be appended with AND. The filters apply only to
            // FechaInicio, with desde and hasta widened to whole days as text.
            var sql = @"
            SELECT c.*, u.Nombre as CajeroNombre FROM CortesCaja c
            JOIN Cat_Usuarios u ON c.IdUsuario_Cajero = u.IdUsuario
            WHERE 1=1";

            var dp = new DynamicParameters();
            if (userId.HasValue) { sql += " AND c.IdUsuario_Cajero = @UserId"; dp.Add("UserId", userId.Value); }
            if (desde.HasValue) { sql += " AND c.FechaInicio >= @Desde"; dp.Add("Desde", desde.Value.ToString("yyyy-MM-dd 00:00:00")); }
            if (hasta.HasValue) { sql += " AND c.FechaInicio <= @Hasta"; dp.Add("Hasta", hasta.Value.ToString("yyyy-MM-dd 23:59:59")); }
            sql += " ORDER BY c.FechaInicio DESC";

            return connection.Query<CorteCaja>(sql, dp);
        }

        /// <summary>
        /// Lists the paid, active receipts of the shift's cashier between FechaInicio and
        /// FechaCorte. AbrirCorte does not set FechaCorte, so while it is null COALESCE uses the
        /// current time instead. A missing shift yields an empty sequence. Group, semester and
        /// specialty use LEFT JOINs, so students without them still appear with nulls.
        /// </summary>
        public IEnumerable<dynamic> ObtenerDetalleCorte(int idCorte)
        {
            using var connection = _context.CreateConnection();
            var corte = connection.QueryFirstOrDefault<dynamic>(
                "SELECT * FROM CortesCaja WHERE IdCorte = @Id", new { Id = idCorte });

            if (corte == null) return Enumerable.Empty<dynamic>();

            return connection.Query(@"
            SELECT r.Folio, r.FechaHora, r.Total, r.Estatus,
                   a.Matricula, a.Nombres, a.Apellido1, a.Apellido2,
                   g.Nombre as Grupo, s.Nombre as Semestre, e.Nombre as Especialidad
            FROM Recibos r
            JOIN Alumnos a ON r.IdAlumno = a.IdAlumno
            LEFT JOIN Cat_Grupo g ON a.IdGrupo = g.IdGrupo
            LEFT JOIN Cat_Semestre s ON a.IdSemestre = s.IdSemestre
            LEFT JOIN Cat_Especialidad e ON a.IdEspecialidad = e.IdEspecialidad
            WHERE r.IdUsuario_Cajero = @CajeroId
              AND r.FechaHora >= @FechaInicio
              AND r.FechaHora <= COALESCE(@FechaCorte, datetime('now','localtime'))
              AND r.Estatus = 'Pagado' AND r.Activo = 1
            ORDER BY r.FechaHora",
                new
                {
                    CajeroId = (int)corte.IdUsuario_Cajero,
                    FechaInicio = (string)corte.FechaInicio,
                    FechaCorte = (string?)corte.FechaCorte
                });
        }
    }
}
