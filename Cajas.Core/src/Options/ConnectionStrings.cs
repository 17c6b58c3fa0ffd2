/*
 * Binds DefaultConnection, which UtilidadesService parses for the database file path.
 */
namespace Cajas.Core.Options;

public class ConnectionStrings
{
    public string DefaultConnection { get; set; } = string.Empty;
}
