/*
 * Writes audit events to the Bitacora table and reads them back with the name of the user who
 * caused each one.
 */
using Dapper;
using Cajas.Core.Data;
using Cajas.Core.Models;
using Cajas.Core.Interfaces;

namespace Cajas.Core.Services;

public class BitacoraService : IBitacoraService
{
    private readonly AppDbContext _context;

    public BitacoraService(AppDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// FechaHora is set by SQLite in local time, not passed in by the caller. DatosAdicionales may
    /// be null.
    /// </summary>
    public void Registrar(string tipoEvento, string descripcion, int idUsuario, string? datosAdicionales = null)
    {
        using var conn = _context.CreateConnection();
        conn.Execute(@"
            INSERT INTO Bitacora (TipoEvento, Descripcion, IdUsuario, FechaHora, DatosAdicionales)
            VALUES (@Tipo, @Desc, @IdUsuario, datetime('now','localtime'), @Datos)",
            new
            {
                Tipo = tipoEvento,
                Desc = descripcion,
                IdUsuario = idUsuario,
                Datos = datosAdicionales
            });
    }

    public IEnumerable<Bitacora> ObtenerHistorial()
    {
        using var conn = _context.CreateConnection();
        // Newest first. datetime() stores text as "YYYY-MM-DD HH:MM:SS", so text order equals time
        // order. The inner join drops events whose IdUsuario has no row in Cat_Usuarios.
        return conn.Query<Bitacora>(@"
            SELECT b.*, u.Nombre as UsuarioNombre
            FROM Bitacora b
            JOIN Cat_Usuarios u ON b.IdUsuario = u.IdUsuario
            ORDER BY b.FechaHora DESC");
    }
}
