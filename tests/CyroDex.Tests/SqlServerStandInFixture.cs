using System.Net;
using System.Net.Sockets;
using CyroDex.Core.Enums;
using CyroDex.Core.Models;
using CyroDex.Data.Services;
using CyroDex.Stubs.SqlServer;
using Dapper;
using Microsoft.Data.SqlClient;

namespace CyroDex.Tests;

/// <summary>
/// Runs the SQL Server stand-in in-process on a free port, its databases in a temporary folder.
/// </summary>
public sealed class SqlServerStandInFixture : IDisposable
{
    private readonly SqlServerStandIn _server;

    public SqlServerStandInFixture()
    {
        _server = new SqlServerStandIn(Port, DataFolder);
        _server.Start();
    }

    public int Port { get; } = FreePort();

    public string DataFolder { get; } = Path.Combine(Path.GetTempPath(), "cyrodex-sqlserver-" + Guid.NewGuid().ToString("N"));

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// A connection to a new database on the stand-in, set up by running the given T-SQL.
    /// </summary>
    public async Task<DatabaseConnection> NewDatabaseAsync(string sql)
    {
        var connection = new DatabaseConnection
        {
            DatabaseType = DatabaseType.SqlServer, Server = "127.0.0.1", Port = Port,
            Database = "db" + Guid.NewGuid().ToString("N"), Username = "sa", Password = "secret"
        };
        await using var conn = new SqlConnection(new SqlServerConnectionService().BuildConnectionString(connection));
        await conn.ExecuteAsync(sql);
        return connection;
    }

    public void Dispose()
    {
        SqlConnection.ClearAllPools();
        _server.Dispose();
    }
}
