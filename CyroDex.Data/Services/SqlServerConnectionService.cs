using System.Data;
using CyroDex.Core.Interfaces;
using CyroDex.Core.Models;
using CyroDex.Core.Models.Schema;
using Dapper;
using Microsoft.Data.SqlClient;

namespace CyroDex.Data.Services;

/// <summary>
/// SQL Server database connection and schema service
/// </summary>
public class SqlServerConnectionService : IDatabaseConnectionService
{
    /// <summary>
    /// Build SQL Server connection string from DatabaseConnection model
    /// </summary>
    public string BuildConnectionString(DatabaseConnection connection)
    {
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = $"{connection.Server},{(connection.Port > 0 ? connection.Port : 1433)}",
            InitialCatalog = connection.Database
        };
        // Windows authentication sends no user or password; otherwise a SQL login is used.
        if (connection.UseIntegratedSecurity)
        {
            builder.IntegratedSecurity = true;
        }
        else
        {
            builder.UserID = connection.Username;
            builder.Password = connection.Password;
        }
        return builder.ConnectionString;
    }

    /// <summary>
    /// Test SQL Server connection
    /// </summary>
    public async Task<bool> TestConnectionAsync(DatabaseConnection connection)
    {
        try
        {
            await using var conn = new SqlConnection(BuildConnectionString(connection));
            await conn.OpenAsync();
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Get complete database schema
    /// </summary>
    public async Task<DatabaseSchema> GetSchemaAsync(DatabaseConnection connection)
    {
        var schema = new DatabaseSchema
        {
            ConnectionId = connection.Id,
            DatabaseName = connection.Database
        };

        await using var conn = new SqlConnection(BuildConnectionString(connection));
        await conn.OpenAsync();

        var tables = await conn.QueryAsync<(string SchemaName, string TableName)>(@"
            SELECT TABLE_SCHEMA, TABLE_NAME
            FROM INFORMATION_SCHEMA.TABLES
            WHERE TABLE_TYPE = 'BASE TABLE'
            ORDER BY TABLE_SCHEMA, TABLE_NAME");

        foreach (var (schemaName, tableName) in tables)
        {
            var tableSchema = new TableSchema { SchemaName = schemaName, TableName = tableName };
            var args = new { SchemaName = schemaName, TableName = tableName, FullName = QuoteName(tableSchema.FullName) };

            tableSchema.PrimaryKey = await GetPrimaryKeyAsync(conn, args);
            tableSchema.Columns = (await GetColumnsAsync(conn, args)).ToList();
            // Key membership comes from the primary key read above rather than a second join.
            foreach (var column in tableSchema.Columns)
                column.IsPrimaryKey = tableSchema.PrimaryKey?.Columns.Contains(column.ColumnName) ?? false;
            tableSchema.ForeignKeys = (await GetForeignKeysAsync(conn, args)).ToList();
            tableSchema.Indexes = (await GetIndexesAsync(conn, args)).ToList();
            // This opens a second connection per table while the outer one stays open.
            tableSchema.RowCount = await GetTableRowCountAsync(connection, tableSchema.FullName);

            schema.Tables.Add(tableSchema);
        }

        return schema;
    }

    /// <summary>
    /// Bracket-quotes each part of "schema.table" (doubling any closing bracket inside a part), so
    /// the name stays one identifier per part when spliced into SQL; the first dot splits the parts.
    /// </summary>
    private static string QuoteName(string tableName) =>
        string.Join(".", tableName.Split('.', 2).Select(p => "[" + p.Replace("]", "]]") + "]"));

    private static async Task<IEnumerable<ColumnSchema>> GetColumnsAsync(IDbConnection conn, object args)
    {
        return await conn.QueryAsync<ColumnSchema>(@"
            SELECT
                COLUMN_NAME AS ColumnName,
                DATA_TYPE AS DataType,
                CHARACTER_MAXIMUM_LENGTH AS MaxLength,
                NUMERIC_PRECISION AS Precision,
                NUMERIC_SCALE AS Scale,
                CASE WHEN IS_NULLABLE = 'YES' THEN 1 ELSE 0 END AS IsNullable,
                COLUMNPROPERTY(OBJECT_ID(@FullName), COLUMN_NAME, 'IsIdentity') AS IsIdentity,
                COLUMN_DEFAULT AS DefaultValue
            FROM INFORMATION_SCHEMA.COLUMNS
            WHERE TABLE_SCHEMA = @SchemaName AND TABLE_NAME = @TableName
            ORDER BY ORDINAL_POSITION", args);
    }

    private static async Task<PrimaryKeySchema?> GetPrimaryKeyAsync(IDbConnection conn, object args)
    {
        var results = (await conn.QueryAsync<(string ConstraintName, string ColumnName)>(@"
            SELECT tc.CONSTRAINT_NAME, kcu.COLUMN_NAME
            FROM INFORMATION_SCHEMA.TABLE_CONSTRAINTS tc
            JOIN INFORMATION_SCHEMA.KEY_COLUMN_USAGE kcu
                ON tc.CONSTRAINT_NAME = kcu.CONSTRAINT_NAME AND tc.CONSTRAINT_SCHEMA = kcu.CONSTRAINT_SCHEMA
            WHERE tc.CONSTRAINT_TYPE = 'PRIMARY KEY'
                AND tc.TABLE_SCHEMA = @SchemaName AND tc.TABLE_NAME = @TableName
            ORDER BY kcu.ORDINAL_POSITION", args)).ToList();

        // A table without a primary key yields null rather than an empty key.
        if (results.Count == 0) return null;

        return new PrimaryKeySchema
        {
            ConstraintName = results[0].ConstraintName,
            Columns = results.Select(r => r.ColumnName).ToList()
        };
    }

    private static async Task<IEnumerable<ForeignKeySchema>> GetForeignKeysAsync(IDbConnection conn, object args)
    {
        // The referenced column is the one at the same position in the key the constraint points to.
        return await conn.QueryAsync<ForeignKeySchema>(@"
            SELECT
                rc.CONSTRAINT_NAME AS ConstraintName,
                kcu.COLUMN_NAME AS ColumnName,
                ref.TABLE_SCHEMA + '.' + ref.TABLE_NAME AS ReferencedTable,
                ref.COLUMN_NAME AS ReferencedColumn,
                rc.DELETE_RULE AS OnDelete,
                rc.UPDATE_RULE AS OnUpdate
            FROM INFORMATION_SCHEMA.REFERENTIAL_CONSTRAINTS rc
            JOIN INFORMATION_SCHEMA.KEY_COLUMN_USAGE kcu
                ON rc.CONSTRAINT_NAME = kcu.CONSTRAINT_NAME AND rc.CONSTRAINT_SCHEMA = kcu.CONSTRAINT_SCHEMA
            JOIN INFORMATION_SCHEMA.KEY_COLUMN_USAGE ref
                ON rc.UNIQUE_CONSTRAINT_NAME = ref.CONSTRAINT_NAME AND rc.UNIQUE_CONSTRAINT_SCHEMA = ref.CONSTRAINT_SCHEMA
                AND kcu.ORDINAL_POSITION = ref.ORDINAL_POSITION
            WHERE kcu.TABLE_SCHEMA = @SchemaName AND kcu.TABLE_NAME = @TableName
            ORDER BY rc.CONSTRAINT_NAME, kcu.ORDINAL_POSITION", args);
    }

    private static async Task<IEnumerable<IndexSchema>> GetIndexesAsync(IDbConnection conn, object args)
    {
        var results = await conn.QueryAsync<(string IndexName, string ColumnName, bool IsUnique, bool IsClustered)>(@"
            SELECT i.name, c.name, i.is_unique, CASE WHEN i.type = 1 THEN 1 ELSE 0 END
            FROM sys.indexes i
            JOIN sys.index_columns ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id
            JOIN sys.columns c ON c.object_id = ic.object_id AND c.column_id = ic.column_id
            WHERE i.object_id = OBJECT_ID(@FullName) AND i.is_primary_key = 0
            ORDER BY i.name, ic.key_ordinal", args);

        // One row per index column, ordered by index name and key position; grouping rebuilds one
        // IndexSchema per index with its columns in that order.
        return results.GroupBy(r => (r.IndexName, r.IsUnique, r.IsClustered))
            .Select(g => new IndexSchema
            {
                IndexName = g.Key.IndexName,
                IsUnique = g.Key.IsUnique,
                IsClustered = g.Key.IsClustered,
                Columns = g.Select(r => r.ColumnName).ToList()
            });
    }

    /// <summary>
    /// Get row count for a table
    /// </summary>
    public async Task<long> GetTableRowCountAsync(DatabaseConnection connection, string tableName)
    {
        await using var conn = new SqlConnection(BuildConnectionString(connection));
        await conn.OpenAsync();
        return await conn.ExecuteScalarAsync<long>($"SELECT COUNT(*) FROM {QuoteName(tableName)}");
    }

    /// <summary>
    /// Get sample data from a table
    /// </summary>
    public async Task<IEnumerable<Dictionary<string, object?>>> GetSampleDataAsync(DatabaseConnection connection, string tableName, int sampleSize = 10)
    {
        await using var conn = new SqlConnection(BuildConnectionString(connection));
        await conn.OpenAsync();

        // The row limit is sent as a parameter; only the quoted table name is put into the SQL text.
        var results = await conn.QueryAsync($"SELECT TOP (@SampleSize) * FROM {QuoteName(tableName)}", new { SampleSize = sampleSize });
        // Each dynamic row is copied into a plain dictionary keyed by column name.
        return results.Select(row => ((IDictionary<string, object?>)row).ToDictionary(kvp => kvp.Key, kvp => kvp.Value));
    }
}
