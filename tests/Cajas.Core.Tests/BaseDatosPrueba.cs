/*
 * Gives each test its own throwaway SQLite database, plus helpers that run raw SQL to set up or
 * inspect rows outside the services.
 */
using Cajas.Core.Data;
using Cajas.Core.Options;
using Dapper;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Options;

namespace Cajas.Core.Tests;

/// <summary>
/// A fresh SQLite file in a temp folder, prepared as the program starts: AppDbContext over the
/// ConnectionStrings option, then DatabaseInitializer.Initialize().
/// </summary>
public sealed class BaseDatosPrueba : IDisposable
{
    /// <summary>
    /// Set before the constructor body runs, so RutaDb already points inside this folder when the
    /// connection string is built.
    /// </summary>
    public string Carpeta { get; } = Directory.CreateTempSubdirectory("cajas-").FullName;
    public string RutaDb => Path.Combine(Carpeta, "CajasEscolar.db");
    public AppDbContext Contexto { get; }
    public IOptions<InstitutionInfo> Institucion { get; } =
        Microsoft.Extensions.Options.Options.Create(new InstitutionInfo { Name = "Escuela de Prueba", Address = "Calle 1" });

    public BaseDatosPrueba()
    {
        Contexto = new AppDbContext(Microsoft.Extensions.Options.Options.Create(
            new ConnectionStrings { DefaultConnection = $"Data Source={RutaDb}" }));
        new DatabaseInitializer(Contexto).Initialize();
    }

    public List<T> Sql<T>(string sql, object? p = null)
    {
        // Each call opens and disposes its own connection from the context.
        using var c = Contexto.CreateConnection();
        return c.Query<T>(sql, p).ToList();
    }

    public void Exec(string sql, object? p = null)
    {
        using var c = Contexto.CreateConnection();
        c.Execute(sql, p);
    }

    public void Dispose()
    {
        // Pooled connections can keep the database file open and make the deletion fail. A
        // deletion that still throws IOException is ignored and leaves the folder behind.
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(Carpeta, true); } catch (IOException) { }
    }
}
