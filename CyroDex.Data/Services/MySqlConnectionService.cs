/*
 * Connects to MySQL with MySqlConnector and reads schema metadata with Dapper from
 * information_schema, limited to the connection's current database through DATABASE().
 * GetSchemaAsync opens one connection, lists base tables by name, and then reads columns, primary
 * key, foreign keys and indexes for each table on that same connection. Row counts come from
 * GetTableRowCountAsync, which opens its own connection on every call. Table names that must go
 * into SQL text pass through QuoteTableName, and every other value is sent as a parameter.
 */
using System.Data;
using CyroDex.Core.Interfaces;
using CyroDex.Core.Models;
using CyroDex.Core.Models.Schema;
using Dapper;
using MySqlConnector;

namespace CyroDex.Data.Services;

/// <summary>
/// MySQL database connection and schema service
/// </summary>
public class MySqlConnectionService : IDatabaseConnectionService
{
    /// <summary>
    /// Build MySQL connection string from DatabaseConnection model
    /// </summary>
    public string BuildConnectionString(DatabaseConnection connection)
    {
        // A port of zero or less falls back to 3306, the same value DatabaseConnection.DefaultPort
        // gives for MySQL.
        var builder = new MySqlConnectionStringBuilder
        {
            Server = connection.Server,
            Port = (uint)(connection.Port > 0 ? connection.Port : 3306),
            Database = connection.Database,
            UserID = connection.Username,
            Password = connection.Password
        };
        return builder.ConnectionString;
    }

    /// <summary>
    /// Test MySQL connection
    /// </summary>
    public async Task<bool> TestConnectionAsync(DatabaseConnection connection)
    {
        // Any exception, from a malformed setting to a refused login, gives false, and its message
        // is discarded.
        try
        {
            await using var conn = new MySqlConnection(BuildConnectionString(connection));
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

        await using var conn = new MySqlConnection(BuildConnectionString(connection));
        await conn.OpenAsync();

        // MySQL has no schemas inside a database, so the database name stands in as SchemaName.
        var tables = await conn.QueryAsync<string>(@"
            SELECT TABLE_NAME FROM information_schema.TABLES
            WHERE TABLE_SCHEMA = DATABASE() AND TABLE_TYPE = 'BASE TABLE'
            ORDER BY TABLE_NAME");

        // Each query is awaited in turn, because one open connection runs only one command at a
        // time.
        foreach (var tableName in tables)
        {
            // The row count is taken on a second connection while conn stays open. The bare table
            // name is passed, so it resolves against the database named in the connection string.
            var tableSchema = new TableSchema
            {
                SchemaName = connection.Database,
                TableName = tableName,
                Columns = (await GetColumnsAsync(conn, tableName)).ToList(),
                PrimaryKey = await GetPrimaryKeyAsync(conn, tableName),
                ForeignKeys = (await GetForeignKeysAsync(conn, tableName)).ToList(),
                Indexes = (await GetIndexesAsync(conn, tableName)).ToList(),
                RowCount = await GetTableRowCountAsync(connection, tableName)
            };

            schema.Tables.Add(tableSchema);
        }

        return schema;
    }

    /// <summary>
    /// Wraps a name in backticks and doubles any backtick inside it, so a`b becomes `a``b` and
    /// stays a single identifier.
    /// </summary>
    internal static string QuoteIdentifier(string name) => "`" + name.Replace("`", "``") + "`";

    /// <summary>
    /// Quotes "table" or "database.table" for splicing into SQL that cannot take it as a parameter.
    /// </summary>
    private static string QuoteTableName(string tableName) =>
        string.Join(".", tableName.Split('.', 2).Select(QuoteIdentifier));

    /// <summary>
    /// LEAST caps MaxLength at the largest 32-bit int, since LONGTEXT reports 4294967295. Precision
    /// is backtick-quoted because PRECISION is a reserved word. Each comparison yields 1 or 0,
    /// which Dapper maps to the boolean flags, and non-numeric columns keep a null precision and
    /// scale.
    /// </summary>
    private async Task<IEnumerable<ColumnSchema>> GetColumnsAsync(IDbConnection conn, string tableName)
    {
        return await conn.QueryAsync<ColumnSchema>(@"
            SELECT
                COLUMN_NAME AS ColumnName,
                DATA_TYPE AS DataType,
                CAST(LEAST(CHARACTER_MAXIMUM_LENGTH, 2147483647) AS SIGNED) AS MaxLength,
                CAST(NUMERIC_PRECISION AS SIGNED) AS `Precision`,
                CAST(NUMERIC_SCALE AS SIGNED) AS Scale,
                IS_NULLABLE = 'YES' AS IsNullable,
                COLUMN_KEY = 'PRI' AS IsPrimaryKey,
                EXTRA LIKE '%auto_increment%' AS IsIdentity,
                COLUMN_DEFAULT AS DefaultValue
            FROM information_schema.COLUMNS
            WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = @TableName
            ORDER BY ORDINAL_POSITION",
            new { TableName = tableName });
    }

    /// <summary>
    /// MySQL always names a primary key constraint PRIMARY, which is why the filter and
    /// ConstraintName can use that fixed string. A table without a primary key gives null.
    /// </summary>
    private async Task<PrimaryKeySchema?> GetPrimaryKeyAsync(IDbConnection conn, string tableName)
    {
        var columns = (await conn.QueryAsync<string>(@"
            SELECT COLUMN_NAME FROM information_schema.KEY_COLUMN_USAGE
            WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = @TableName AND CONSTRAINT_NAME = 'PRIMARY'
            ORDER BY ORDINAL_POSITION",
            new { TableName = tableName })).ToList();

        // A table without a primary key gets null here rather than an empty key.
        if (!columns.Any()) return null;

        return new PrimaryKeySchema { ConstraintName = "PRIMARY", Columns = columns };
    }

    /// <summary>
    /// KEY_COLUMN_USAGE also lists the columns of primary and unique keys, so only rows with a
    /// referenced table count as foreign keys. A composite key gives one row per column, grouped by
    /// constraint in column order. ReferencedTable is the bare table name, with no database part.
    /// </summary>
    private async Task<IEnumerable<ForeignKeySchema>> GetForeignKeysAsync(IDbConnection conn, string tableName)
    {
        return await conn.QueryAsync<ForeignKeySchema>(@"
            SELECT
                kcu.CONSTRAINT_NAME AS ConstraintName,
                kcu.COLUMN_NAME AS ColumnName,
                kcu.REFERENCED_TABLE_NAME AS ReferencedTable,
                kcu.REFERENCED_COLUMN_NAME AS ReferencedColumn,
                rc.DELETE_RULE AS OnDelete,
                rc.UPDATE_RULE AS OnUpdate
            FROM information_schema.KEY_COLUMN_USAGE kcu
            JOIN information_schema.REFERENTIAL_CONSTRAINTS rc
                ON rc.CONSTRAINT_SCHEMA = kcu.TABLE_SCHEMA AND rc.CONSTRAINT_NAME = kcu.CONSTRAINT_NAME
            WHERE kcu.TABLE_SCHEMA = DATABASE() AND kcu.TABLE_NAME = @TableName
                AND kcu.REFERENCED_TABLE_NAME IS NOT NULL
            ORDER BY kcu.CONSTRAINT_NAME, kcu.ORDINAL_POSITION",
            new { TableName = tableName });
    }

    private async Task<IEnumerable<IndexSchema>> GetIndexesAsync(IDbConnection conn, string tableName)
    {
        // Rows come back dynamic, and NON_UNIQUE is 0 for a unique index. Convert.ToInt64 accepts
        // whatever integer type the driver returns. GroupBy keeps the order of the rows, so rows
        // (ix, a, 0) and (ix, b, 0) become one unique index on [a, b].
        var results = await conn.QueryAsync(@"
            SELECT INDEX_NAME AS IndexName, COLUMN_NAME AS ColumnName, NON_UNIQUE AS NonUnique
            FROM information_schema.STATISTICS
            WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = @TableName AND INDEX_NAME <> 'PRIMARY'
            ORDER BY INDEX_NAME, SEQ_IN_INDEX",
            new { TableName = tableName });

        // One row per index column; InnoDB clusters on the primary key only, which is left out here.
        return results.GroupBy(i => new { i.IndexName, i.NonUnique })
            .Select(g => new IndexSchema
            {
                IndexName = g.Key.IndexName,
                IsUnique = Convert.ToInt64(g.Key.NonUnique) == 0,
                IsClustered = false,
                Columns = g.Select(c => (string)c.ColumnName).ToList()
            });
    }

    /// <summary>
    /// Get row count for a table
    /// </summary>
    public async Task<long> GetTableRowCountAsync(DatabaseConnection connection, string tableName)
    {
        await using var conn = new MySqlConnection(BuildConnectionString(connection));
        await conn.OpenAsync();
        // QuoteTableName splits on the first dot only, so "db.t" becomes `db`.`t` and "a.b.c"
        // becomes `a`.`b.c`.
        return await conn.ExecuteScalarAsync<long>($"SELECT COUNT(*) FROM {QuoteTableName(tableName)}");
    }

    /// <summary>
    /// Get sample data from a table
    /// </summary>
    public async Task<IEnumerable<Dictionary<string, object?>>> GetSampleDataAsync(DatabaseConnection connection, string tableName, int sampleSize = 10)
    {
        await using var conn = new MySqlConnection(BuildConnectionString(connection));
        await conn.OpenAsync();
        // The row limit is bound as a parameter, and only the quoted name goes into the SQL text.
        var results = await conn.QueryAsync($"SELECT * FROM {QuoteTableName(tableName)} LIMIT @SampleSize", new { SampleSize = sampleSize });
        // Each Dapper row is viewed as a dictionary and copied into a plain Dictionary keyed by
        // column name.
        return results.Select(row => ((IDictionary<string, object?>)row).ToDictionary(kvp => kvp.Key, kvp => kvp.Value));
    }
}
