/*
 * Picks a connection service for a database type, building a new instance on each call, and also
 * lets callers pass a whole connection record, from which only its type is read.
 */
using CyroDex.Core.Enums;
using CyroDex.Core.Interfaces;
using CyroDex.Core.Models;

namespace CyroDex.Data.Services;

public class DatabaseConnectionFactory
{
    private readonly IServiceProvider _serviceProvider;

    public DatabaseConnectionFactory(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    public IDatabaseConnectionService GetService(DatabaseType databaseType)
    {
        // Any value outside the four listed types, such as an undefined enum cast, throws
        // NotSupportedException.
        return databaseType switch
        {
            DatabaseType.SqlServer => new SqlServerConnectionService(),
            DatabaseType.MySql => new MySqlConnectionService(),
            DatabaseType.PostgreSql => new PostgreSqlConnectionService(),
            DatabaseType.SQLite => new SqliteConnectionService(),
            _ => throw new NotSupportedException($"Database type {databaseType} is not supported")
        };
    }

    /// <summary>
    /// Delegates to the type-based overload, so other connection fields don't affect the choice.
    /// </summary>
    public IDatabaseConnectionService GetService(DatabaseConnection connection)
    {
        return GetService(connection.DatabaseType);
    }
}
