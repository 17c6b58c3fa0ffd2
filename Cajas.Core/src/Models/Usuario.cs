namespace Cajas.Core.Models;

/// <summary>
/// System user; PasswordHash holds a BCrypt hash, not the password.
/// </summary>
public class Usuario
{
    public int IdUsuario { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string PasswordHash { get; set; } = string.Empty;
    public int IdRol { get; set; }
    /// <summary>
    /// Integer active flag; only active users with role 1 count as an existing admin.
    /// </summary>
    public int Activo { get; set; } = 1;

    // Propiedad de navegación para display (no mapeada a columna)
    public string? RolNombre { get; set; }
}
