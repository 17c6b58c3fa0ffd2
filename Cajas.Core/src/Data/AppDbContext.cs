using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Options;
using Cajas.Core.Options;

namespace Cajas.Core.Data;

public class AppDbContext
{
    private readonly string _connectionString;

    public AppDbContext(IOptions<ConnectionStrings> options)
    {
        _connectionString = options.Value.DefaultConnection;
    }

    public SqliteConnection CreateConnection()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        using var cmd = connection.CreateCommand();
        // WAL lets readers run alongside one writer, and busy_timeout waits up to 5000 ms on a
        // lock before failing.
        cmd.CommandText = @"PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL; PRAGMA busy_timeout=5000;";
        cmd.ExecuteNonQuery();
        return connection;
    }
}
