using CyroDex.Core.Interfaces;
using CyroDex.Core.Models;
using CyroDex.Core.Models.Schema;

namespace CyroDex.Data.Services;

public class MySqlConnectionService : IDatabaseConnectionService
{
    public string BuildConnectionString(DatabaseConnection connection) => throw new NotImplementedException();
    public Task<bool> TestConnectionAsync(DatabaseConnection connection) => throw new NotImplementedException();
    public Task<DatabaseSchema> GetSchemaAsync(DatabaseConnection connection) => throw new NotImplementedException();
    public Task<long> GetTableRowCountAsync(DatabaseConnection connection, string tableName) => throw new NotImplementedException();
    public Task<IEnumerable<Dictionary<string, object?>>> GetSampleDataAsync(DatabaseConnection connection, string tableName, int sampleSize = 10) => throw new NotImplementedException();
}
