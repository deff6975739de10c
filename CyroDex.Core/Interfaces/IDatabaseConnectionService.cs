/*
 * Defines the reads made against a database described by a DatabaseConnection. These cover testing
 * the connection, reading its schema, counting a table's rows and fetching sample rows.
 */
using CyroDex.Core.Models;
using CyroDex.Core.Models.Schema;

namespace CyroDex.Core.Interfaces;

public interface IDatabaseConnectionService
{
    Task<bool> TestConnectionAsync(DatabaseConnection connection);
    Task<DatabaseSchema> GetSchemaAsync(DatabaseConnection connection);
    Task<long> GetTableRowCountAsync(DatabaseConnection connection, string tableName);
    /// <summary>
    /// Each row is a column-name-to-value dictionary, ten rows by default.
    /// </summary>
    Task<IEnumerable<Dictionary<string, object?>>> GetSampleDataAsync(DatabaseConnection connection, string tableName, int sampleSize = 10);
    string BuildConnectionString(DatabaseConnection connection);
}
