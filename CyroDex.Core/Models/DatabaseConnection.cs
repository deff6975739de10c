using CyroDex.Core.Enums;

namespace CyroDex.Core.Models;

/// <summary>
/// A saved source or destination database connection.
/// </summary>
public class DatabaseConnection
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public DatabaseType DatabaseType { get; set; }
    public string Server { get; set; } = string.Empty;
    public int Port { get; set; }
    /// <summary>
    /// The database name, or the file path for SQLite.
    /// </summary>
    public string Database { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public bool UseIntegratedSecurity { get; set; }
    public bool IsSource { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// The usual port of the DatabaseType; 0 for SQLite, which has none.
    /// </summary>
    public int DefaultPort => DatabaseType switch
    {
        DatabaseType.SqlServer => 1433,
        DatabaseType.MySql => 3306,
        DatabaseType.PostgreSql => 5432,
        _ => 0
    };
}
