/*
 * Authenticates users against Cat_Usuarios using BCrypt hashes and sets new passwords, logging
 * each outcome through the injected logger. Each call opens and disposes its own connection.
 */
using Microsoft.Extensions.Logging;
using Dapper;
using BCrypt.Net;
using Cajas.Core.Data;
using Cajas.Core.Models;
using Cajas.Core.Interfaces;

namespace Cajas.Core.Services;

public class AuthService : IAuthService
{
    private readonly AppDbContext _context;
    private readonly ILogger<AuthService> _logger;

    public AuthService(AppDbContext context, ILogger<AuthService> logger)
    {
        _context = context;
        _logger = logger;
    }

    public Usuario? Login(string username, string password)
    {
        using var conn = _context.CreateConnection();
        // The inner join means a user whose IdRol has no row in Cat_Roles is treated like an
        // unknown user.
        var user = conn.QueryFirstOrDefault<Usuario>(@"
            SELECT u.*, r.Nombre as RolNombre
            FROM Cat_Usuarios u
            JOIN Cat_Roles r ON u.IdRol = r.IdRol
            WHERE u.Username = @Username AND u.Activo = 1",
            new { Username = username });

        // Unknown, inactive and wrong-password logins all return null to the caller. Only the log
        // message tells them apart.
        if (user == null)
        {
            _logger.LogWarning("Login attempt for non-existent user: {Username}", username);
            return null;
        }

        // Verify reads the salt and cost stored inside PasswordHash, so no separate salt column is
        // needed.
        if (!BCrypt.Net.BCrypt.Verify(password, user.PasswordHash))
        {
            _logger.LogWarning("Failed login attempt for user: {Username}", username);
            return null;
        }

        _logger.LogInformation("User logged in: {Username} ({Rol})", username, user.RolNombre);
        return user;
    }

    /// <summary>
    /// Does not check the current password. HashPassword generates a fresh salt, so the same
    /// password yields a different hash each time.
    /// </summary>
    public void CambiarPassword(int userId, string newPassword)
    {
        using var conn = _context.CreateConnection();
        var hash = BCrypt.Net.BCrypt.HashPassword(newPassword);
        conn.Execute("UPDATE Cat_Usuarios SET PasswordHash = @Hash WHERE IdUsuario = @Id",
            new { Hash = hash, Id = userId });
        _logger.LogInformation("Password changed for user ID: {UserId}", userId);
    }
}
