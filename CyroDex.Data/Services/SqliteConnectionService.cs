using Dapper;
using CyroDex.Core.Interfaces;
using CyroDex.Core.Models;
using CyroDex.Core.Models.Schema;
using Microsoft.Data.Sqlite;
using System.Data;
using System.Data.Common;

namespace CyroDex.Data.Services
{
    public class SqliteConnectionService : IDatabaseConnectionService
    {
        public string BuildConnectionString(DatabaseConnection connection)
        {
            // ReadWrite means opening a path that does not exist fails, so testing or reading a
            // mistyped path reports it instead of creating an empty database file there.
            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = connection.Database,
                Mode = SqliteOpenMode.ReadWrite
            };
            return builder.ConnectionString;
        }

        /// <summary>
        /// Any exception while building the string or opening the file yields false, so the caller
        /// learns only that opening failed, not why.
        /// </summary>
        public async Task<bool> TestConnectionAsync(DatabaseConnection connection)
        {
            try
            {
                await using var conn = new SqliteConnection(BuildConnectionString(connection));
                await conn.OpenAsync();
                return true;
            }
            catch
            {
                return false;
            }
        }

        public async Task<DatabaseSchema> GetSchemaAsync(DatabaseConnection connection)
        {
            // DatabaseName is only the file-name part of the path, so "C:\data\app.db" becomes
            // "app.db".
            var schema = new DatabaseSchema
            {
                ConnectionId = connection.Id,
                DatabaseName = System.IO.Path.GetFileName(connection.Database)
            };

            await using var conn = new SqliteConnection(BuildConnectionString(connection));
            await conn.OpenAsync();

            // Get all tables
            var tables = await conn.QueryAsync<string>(@"
            SELECT name FROM sqlite_master
            WHERE type = 'table' AND name NOT LIKE 'sqlite_%'
            ORDER BY name");

            foreach (var tableName in tables)
            {
                // Columns, key, foreign keys and indexes reuse the open conn, but RowCount goes
                // through the public GetTableRowCountAsync, so each table costs one extra
                // connection open.
                var tableSchema = new TableSchema
                {
                    SchemaName = "main", // SQLite doesn't have schemas like SQL Server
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

        private async Task<IEnumerable<ColumnSchema>> GetColumnsAsync(IDbConnection conn, string tableName)
        {
            var columns = new List<ColumnSchema>();
            var tableInfo = await conn.QueryAsync($"PRAGMA table_info('{EscapeLiteral(tableName)}')");

            foreach (var row in tableInfo)
            {
                // A column counts as identity only when it is part of the key and its declared
                // type contains INT, so "id INTEGER PRIMARY KEY" gives true and "code TEXT PRIMARY
                // KEY" gives false.
                columns.Add(new ColumnSchema
                {
                    ColumnName = row.name,
                    DataType = row.type ?? "TEXT",
                    IsNullable = row.notnull == 0,
                    IsPrimaryKey = row.pk > 0,
                    DefaultValue = row.dflt_value?.ToString(),
                    IsIdentity = row.pk > 0 && (row.type?.ToString()?.ToUpper().Contains("INT") ?? false)
                });
            }

            return columns;
        }

        private async Task<PrimaryKeySchema?> GetPrimaryKeyAsync(IDbConnection conn, string tableName)
        {
            // pk is the column's 1-based position in the key, so ordering by it keeps composite
            // key order; for PRIMARY KEY (b, a), b has pk 1 and a has pk 2, giving [b, a].
            var pkColumns = (await conn.QueryAsync($"PRAGMA table_info('{EscapeLiteral(tableName)}')"))
                .Where(c => c.pk > 0)
                .OrderBy(c => c.pk)
                .Select(c => (string)c.name)
                .ToList();

            // A table without a declared key yields null rather than a key with no columns.
            if (!pkColumns.Any()) return null;

            // The name is built from the table, so table orders gets pk_orders.
            return new PrimaryKeySchema
            {
                ConstraintName = $"pk_{tableName}",
                Columns = pkColumns
            };
        }

        private async Task<IEnumerable<ForeignKeySchema>> GetForeignKeysAsync(IDbConnection conn, string tableName)
        {
            var fks = await conn.QueryAsync($"PRAGMA foreign_key_list('{EscapeLiteral(tableName)}')");

            // foreign_key_list returns one row per column of each key and id numbers the key, so a
            // two-column key yields two entries sharing one name such as fk_orders_0.
            return fks.Select(fk => new ForeignKeySchema
            {
                ConstraintName = $"fk_{tableName}_{fk.id}",
                ColumnName = fk.from,
                ReferencedTable = fk.table,
                ReferencedColumn = fk.to,
                OnDelete = fk.on_delete,
                OnUpdate = fk.on_update
            });
        }

        private async Task<IEnumerable<IndexSchema>> GetIndexesAsync(IDbConnection conn, string tableName)
        {
            var indexes = new List<IndexSchema>();
            var indexList = await conn.QueryAsync($"PRAGMA index_list('{EscapeLiteral(tableName)}')");

            foreach (var idx in indexList)
            {
                // Indexes whose origin is "pk" back the primary key, which is already reported
                // through PrimaryKey, so they are left out here.
                if (idx.origin != "pk") // Skip the primary key index
                {
                    // index_info lists the index's columns in index order, and their names become
                    // Columns in that order.
                    var indexInfo = await conn.QueryAsync($"PRAGMA index_info('{EscapeLiteral((string)idx.name)}')");

                    indexes.Add(new IndexSchema
                    {
                        IndexName = idx.name,
                        IsUnique = idx.unique == 1,
                        IsClustered = false,
                        Columns = indexInfo.Select(c => (string)c.name).ToList()
                    });
                }
            }

            return indexes;
        }

        /// <summary>
        /// Opens and disposes its own connection on every call, so it can be used without
        /// GetSchemaAsync.
        /// </summary>
        public async Task<long> GetTableRowCountAsync(DatabaseConnection connection, string tableName)
        {
            await using var conn = new SqliteConnection(BuildConnectionString(connection));
            await conn.OpenAsync();
            // The table name is escaped and then wrapped in double quotes, so it is read as an
            // identifier rather than as SQL text.
            return await conn.ExecuteScalarAsync<long>($"SELECT COUNT(*) FROM \"{EscapeIdentifier(tableName)}\"");
        }

        public async Task<IEnumerable<Dictionary<string, object>>> GetSampleDataAsync(
          DatabaseConnection connection, string tableName, int sampleSize = 10)
        {
            await using var conn = new SqliteConnection(BuildConnectionString(connection));
            await conn.OpenAsync();

            // The limit is bound as a parameter; a negative value makes SQLite return every row.
            var sampleData = await conn.QueryAsync($"SELECT * FROM \"{EscapeIdentifier(tableName)}\" LIMIT @SampleSize", new { SampleSize = sampleSize });

            // Each Dapper row is cast to IDictionary and copied into a plain Dictionary keyed by
            // column name.
            return sampleData.Select(row => ((IDictionary<string, object>)row).ToDictionary(kvp => kvp.Key, kvp => kvp.Value));
        }

        private static string? EscapeLiteral(string? value) => value?.Replace("'", "''");

        /// <summary>
        /// Doubling double quotes keeps a table name inside its quoted identifier, so names with
        /// spaces, quotes or keywords still count and select correctly.
        /// </summary>
        private static string? EscapeIdentifier(string? value) => value?.Replace("\"", "\"\"");
    }
}
