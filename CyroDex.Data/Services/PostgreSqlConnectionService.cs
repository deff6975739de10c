/*
 * Reads PostgreSQL connection checks, schema metadata, row counts and sample rows through Npgsql
 * and Dapper, building every connection string from a DatabaseConnection with
 * BuildConnectionString. GetSchemaAsync opens one connection, lists the base tables outside
 * pg_catalog and information_schema, and for each table runs the column, primary key, foreign key
 * and index queries on that same connection before adding the result to a DatabaseSchema. Row
 * counts go through the public GetTableRowCountAsync, which opens a separate connection of its own
 * for each table. The count and sample methods let the server resolve the given table name with a
 * regclass cast, and only that resolved text is placed into their SQL.
 */
using System.Data;
using CyroDex.Core.Interfaces;
using CyroDex.Core.Models;
using CyroDex.Core.Models.Schema;
using Dapper;
using Npgsql;

namespace CyroDex.Data.Services;

/// <summary>
/// PostgreSQL database connection and schema service
/// </summary>
public class PostgreSqlConnectionService : IDatabaseConnectionService
{
    /// <summary>
    /// Build PostgreSQL connection string from DatabaseConnection model
    /// </summary>
    public string BuildConnectionString(DatabaseConnection connection)
    {
        // A port of zero or less falls back to 5432, the PostgreSQL default. SslMode.Prefer tries
        // an encrypted link first and keeps an unencrypted one if the server offers no TLS.
        var builder = new NpgsqlConnectionStringBuilder
        {
            Host = connection.Server,
            Port = connection.Port > 0 ? connection.Port : 5432,
            Database = connection.Database,
            Username = connection.Username,
            Password = connection.Password,
            SslMode = SslMode.Prefer
        };
        return builder.ConnectionString;
    }

    /// <summary>
    /// Test PostgreSQL connection
    /// </summary>
    public async Task<bool> TestConnectionAsync(DatabaseConnection connection)
    {
        // Any failure, from an unknown host to rejected credentials, is turned into false, so
        // callers get no error detail.
        try
        {
            await using var conn = new NpgsqlConnection(BuildConnectionString(connection));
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

        await using var conn = new NpgsqlConnection(BuildConnectionString(connection));
        await conn.OpenAsync();

        // Get tables
        var tableResult = await conn.QueryAsync(@"
            SELECT table_schema AS SchemaName, table_name AS TableName
            FROM information_schema.tables
            WHERE table_type = 'BASE TABLE'
                AND table_schema NOT IN ('pg_catalog', 'information_schema')
            ORDER BY table_schema, table_name");

        foreach (var t in tableResult)
        {
            // Dapper names dynamic row members after the returned column names, and PostgreSQL
            // folds unquoted aliases to lowercase, which is why SchemaName is read back as
            // schemaname.
            var tableSchema = new TableSchema
            {
                SchemaName = t.schemaname,
                TableName = t.tablename
            };

            // Get columns
            tableSchema.Columns = (await GetColumnsAsync(conn, tableSchema.SchemaName, tableSchema.TableName)).ToList();

            // Get primary key
            tableSchema.PrimaryKey = await GetPrimaryKeyAsync(conn, tableSchema.SchemaName, tableSchema.TableName);

            // Get foreign keys
            tableSchema.ForeignKeys = (await GetForeignKeysAsync(conn, tableSchema.SchemaName, tableSchema.TableName)).ToList();

            // Get indexes
            tableSchema.Indexes = (await GetIndexesAsync(conn, tableSchema.SchemaName, tableSchema.TableName)).ToList();

            // The name is passed pre-quoted, so a schema sales and a table Order"X become
            // "sales"."Order""X" and still resolve exactly. Passing the DatabaseConnection rather
            // than conn opens an extra connection for each table, and COUNT(*) reads the whole
            // table.
            tableSchema.RowCount = await GetTableRowCountAsync(connection, $"{QuoteIdentifier(tableSchema.SchemaName)}.{QuoteIdentifier(tableSchema.TableName)}");

            schema.Tables.Add(tableSchema);
        }

        return schema;
    }

    /// <summary>
    /// Wraps the name in double quotes and doubles any quote inside it, so my"tab becomes
    /// "my""tab". The result is read as one identifier, with its case kept.
    /// </summary>
    internal static string QuoteIdentifier(string name)
    {
        return "\"" + name.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// The server parses the name the way SQL would, so it may be quoted or schema-qualified and is
    /// looked up through the search path. Casting back to text gives its canonical form, quoted
    /// where needed. A name with no matching table makes the cast fail on the server. The
    /// ArgumentException is thrown only when the query yields a NULL.
    /// </summary>
    private static async Task<string> ResolveTableNameAsync(NpgsqlConnection conn, string tableName)
    {
        var resolved = await conn.ExecuteScalarAsync<string>(
            "SELECT CAST(CAST(@TableName AS regclass) AS text)",
            new { TableName = tableName });
        return resolved ?? throw new ArgumentException("Table not found.", nameof(tableName));
    }

    /// <summary>
    /// Dapper matches the aliases to ColumnSchema properties by name. IsIdentity is true for any
    /// column whose default calls nextval, so serial columns count as identity. The primary key
    /// subquery is joined on column name alone, within the same schema and table filter.
    /// </summary>
    private async Task<IEnumerable<ColumnSchema>> GetColumnsAsync(IDbConnection conn, string schemaName, string tableName)
    {
        return await conn.QueryAsync<ColumnSchema>(@"
            SELECT
                c.column_name AS ColumnName,
                c.data_type AS DataType,
                c.character_maximum_length AS MaxLength,
                c.numeric_precision AS Precision,
                c.numeric_scale AS Scale,
                CASE WHEN c.is_nullable = 'YES' THEN true ELSE false END AS IsNullable,
                CASE WHEN c.column_default LIKE 'nextval%' THEN true ELSE false END AS IsIdentity,
                CASE WHEN pk.column_name IS NOT NULL THEN true ELSE false END AS IsPrimaryKey,
                c.column_default AS DefaultValue
            FROM information_schema.columns c
            LEFT JOIN (
                SELECT kcu.column_name
                FROM information_schema.table_constraints tc
                JOIN information_schema.key_column_usage kcu
                    ON tc.constraint_name = kcu.constraint_name AND tc.table_schema = kcu.table_schema
                WHERE tc.constraint_type = 'PRIMARY KEY'
                    AND tc.table_schema = @SchemaName AND tc.table_name = @TableName
            ) pk ON c.column_name = pk.column_name
            WHERE c.table_schema = @SchemaName AND c.table_name = @TableName
            ORDER BY c.ordinal_position",
            new { SchemaName = schemaName, TableName = tableName });
    }

    /// <summary>
    /// Rows come ordered by their position in the key, so Columns keeps the composite key's order.
    /// The constraint name is taken from the first row. A table with no primary key yields null.
    /// </summary>
    private async Task<PrimaryKeySchema?> GetPrimaryKeyAsync(IDbConnection conn, string schemaName, string tableName)
    {
        var results = (await conn.QueryAsync(@"
            SELECT tc.constraint_name, kcu.column_name
            FROM information_schema.table_constraints tc
            JOIN information_schema.key_column_usage kcu
                ON tc.constraint_name = kcu.constraint_name AND tc.table_schema = kcu.table_schema
            WHERE tc.constraint_type = 'PRIMARY KEY'
                AND tc.table_schema = @SchemaName AND tc.table_name = @TableName
            ORDER BY kcu.ordinal_position",
            new { SchemaName = schemaName, TableName = tableName })).ToList();

        if (!results.Any()) return null;

        return new PrimaryKeySchema
        {
            ConstraintName = results.First().constraint_name,
            Columns = results.Select(p => (string)p.column_name).ToList()
        };
    }

    /// <summary>
    /// ReferencedTable is built as schema.table joined by a dot, without quoting. OnDelete and
    /// OnUpdate carry the rule text from referential_constraints, such as CASCADE or NO ACTION.
    /// </summary>
    private async Task<IEnumerable<ForeignKeySchema>> GetForeignKeysAsync(IDbConnection conn, string schemaName, string tableName)
    {
        // Each local column is paired with the referenced key's column at the same position, so a
        // composite foreign key gives one row per column.
        return await conn.QueryAsync<ForeignKeySchema>(@"
            SELECT
                tc.constraint_name AS ConstraintName,
                kcu.column_name AS ColumnName,
                ccu.table_schema || '.' || ccu.table_name AS ReferencedTable,
                ccu.column_name AS ReferencedColumn,
                rc.delete_rule AS OnDelete,
                rc.update_rule AS OnUpdate
            FROM information_schema.table_constraints tc
            JOIN information_schema.key_column_usage kcu
                ON tc.constraint_name = kcu.constraint_name AND tc.table_schema = kcu.table_schema
            JOIN information_schema.referential_constraints rc
                ON tc.constraint_name = rc.constraint_name AND tc.table_schema = rc.constraint_schema
            JOIN information_schema.key_column_usage ccu
                ON rc.unique_constraint_name = ccu.constraint_name AND rc.unique_constraint_schema = ccu.constraint_schema
                AND ccu.ordinal_position = kcu.position_in_unique_constraint
            WHERE tc.constraint_type = 'FOREIGN KEY'
                AND tc.table_schema = @SchemaName AND tc.table_name = @TableName",
            new { SchemaName = schemaName, TableName = tableName });
    }

    /// <summary>
    /// Indexes that back the primary key are left out, because GetPrimaryKeyAsync already reports
    /// that key. Each column is matched by joining pg_attribute on the attribute numbers in indkey.
    /// The key positions from array_position set the column order.
    /// </summary>
    private async Task<IEnumerable<IndexSchema>> GetIndexesAsync(IDbConnection conn, string schemaName, string tableName)
    {
        var results = await conn.QueryAsync(@"
            SELECT
                i.relname AS IndexName,
                a.attname AS ColumnName,
                ix.indisunique AS IsUnique,
                ix.indisclustered AS IsClustered
            FROM pg_class t
            JOIN pg_index ix ON t.oid = ix.indrelid
            JOIN pg_class i ON i.oid = ix.indexrelid
            JOIN pg_namespace n ON n.oid = t.relnamespace
            JOIN pg_attribute a ON a.attrelid = t.oid AND a.attnum = ANY(ix.indkey)
            WHERE n.nspname = @SchemaName AND t.relname = @TableName AND NOT ix.indisprimary
            ORDER BY i.relname, array_position(ix.indkey::int2[], a.attnum)",
            new { SchemaName = schemaName, TableName = tableName });

        // The raw query returns one row per index column, ordered by index name and key position;
        // grouping rebuilds one IndexSchema per index with its columns in that order.
        return results.GroupBy(i => new { i.indexname, i.isunique, i.isclustered })
            .Select(g => new IndexSchema
            {
                IndexName = g.Key.indexname,
                IsUnique = g.Key.isunique,
                IsClustered = g.Key.isclustered,
                Columns = g.Select(c => (string)c.columnname).ToList()
            });
    }

    /// <summary>
    /// Get row count for a table
    /// </summary>
    public async Task<long> GetTableRowCountAsync(DatabaseConnection connection, string tableName)
    {
        // Opens its own connection, so each call, including each one made from GetSchemaAsync,
        // costs a fresh connect.
        await using var conn = new NpgsqlConnection(BuildConnectionString(connection));
        await conn.OpenAsync();

        var resolvedTable = await ResolveTableNameAsync(conn, tableName);
        // resolvedTable comes from the server's canonical form, not straight from the caller.
        // COUNT(*) returns bigint, which maps to long.
        return await conn.ExecuteScalarAsync<long>($"SELECT COUNT(*) FROM {resolvedTable}");
    }

    /// <summary>
    /// Get sample data from a table
    /// </summary>
    public async Task<IEnumerable<Dictionary<string, object?>>> GetSampleDataAsync(DatabaseConnection connection, string tableName, int sampleSize = 10)
    {
        await using var conn = new NpgsqlConnection(BuildConnectionString(connection));
        await conn.OpenAsync();

        var resolvedTable = await ResolveTableNameAsync(conn, tableName);
        // The row limit is sent as a parameter. With no ORDER BY, which rows come back is up to
        // the server, and with the default sampleSize of 10 at most ten rows return.
        var results = await conn.QueryAsync($"SELECT * FROM {resolvedTable} LIMIT @SampleSize", new { SampleSize = sampleSize });
        // Each Dapper dynamic row can be read as a dictionary of column name to value. Copying it
        // into a plain Dictionary gives callers an ordinary object in which database NULLs show up
        // as null values.
        return results.Select(row => ((IDictionary<string, object?>)row).ToDictionary(kvp => kvp.Key, kvp => kvp.Value));
    }
}
