/*
 * Runs the connection service for each DatabaseType against a live database: SQLite files under
 * TestEnvironment.DataHome, and PostgreSQL and MySQL servers on localhost at their usual ports
 * with fixed test credentials. CreateTablesAsync writes the tables with each engine's identity
 * syntax, then AssertServiceReadsAsync reads schema, row counts and a sample back through the
 * service the factory returns. Server tables and indexes get a random eight-character suffix so
 * runs in the same database don't collide, while each SQLite run uses a new file.
 */
using System.Data.Common;
using CyroDex.Core.Enums;
using CyroDex.Core.Interfaces;
using CyroDex.Core.Models;
using CyroDex.Data.Services;
using Dapper;

namespace CyroDex.Tests;

/// <summary>
/// Each service against a real database that the test fills: customers (identity key, unique
/// index on email) and orders (foreign key to customers).
/// </summary>
public class DatabaseServiceTests
{
    /// <summary>
    /// Built with null! for its service provider; the tests only call GetService and the services
    /// it returns.
    /// </summary>
    private readonly DatabaseConnectionFactory _factory = new(null!);

    [Fact]
    public async Task Sqlite_reads_schema_counts_and_samples()
    {
        // A new file per run; Microsoft.Data.Sqlite creates it when CreateTablesAsync opens the
        // connection.
        var connection = new DatabaseConnection { DatabaseType = DatabaseType.SQLite, Database = Path.Combine(TestEnvironment.DataHome, $"{Guid.NewGuid():N}.db") };
        await CreateTablesAsync(connection, "INTEGER PRIMARY KEY AUTOINCREMENT", "", "");
        await AssertServiceReadsAsync(connection, "customers", "orders");
    }

    [Fact]
    public async Task PostgreSql_reads_schema_counts_and_samples()
    {
        var connection = Server(DatabaseType.PostgreSql, 5432);
        // Eight hex characters from a new GUID keep table and index names apart in the shared
        // database.
        var suffix = Guid.NewGuid().ToString("N")[..8];
        await CreateTablesAsync(connection, "SERIAL PRIMARY KEY", suffix, "");
        await AssertServiceReadsAsync(connection, "customers" + suffix, "orders" + suffix);

        // A composite key, an index whose columns differ in order from the table, and a two-column
        // foreign key test that multi-column objects are read in declared order.
        await using (var db = new Npgsql.NpgsqlConnection(_factory.GetService(connection).BuildConnectionString(connection)))
            await db.ExecuteAsync($@"
                CREATE TABLE regions{suffix} (country CHAR(2), code INT, name TEXT, PRIMARY KEY (country, code));
                CREATE INDEX ix_name_code{suffix} ON regions{suffix} (name, code);
                CREATE TABLE stores{suffix} (id INT, country CHAR(2), code INT, FOREIGN KEY (country, code) REFERENCES regions{suffix} (country, code));");
        var schema = await _factory.GetService(connection).GetSchemaAsync(connection);
        // Single shows the primary key's index is not listed; the index reports name before code,
        // as in CREATE INDEX, not in table column order.
        var index = Assert.Single(schema.Tables.Single(t => t.TableName == "regions" + suffix).Indexes);
        Assert.Equal(["name", "code"], index.Columns);
        Assert.False(index.IsClustered);
        Assert.False(Assert.Single(schema.Tables.Single(t => t.TableName == "customers" + suffix).Indexes).IsClustered);
        // One foreign-key entry per column, each paired with its referenced column in key order.
        Assert.Equal([("country", "country"), ("code", "code")], schema.Tables.Single(t => t.TableName == "stores" + suffix).ForeignKeys.Select(k => (k.ColumnName, k.ReferencedColumn)));
    }

    [Fact]
    public async Task MySql_reads_schema_counts_and_samples()
    {
        var connection = Server(DatabaseType.MySql, 3306);
        var suffix = Guid.NewGuid().ToString("N")[..8];
        // InnoDB keeps the foreign key in MySQL, so the service has a key to read back.
        await CreateTablesAsync(connection, "INT AUTO_INCREMENT PRIMARY KEY", suffix, " ENGINE=InnoDB");
        await AssertServiceReadsAsync(connection, "customers" + suffix, "orders" + suffix);
    }

    [Theory]
    [InlineData(DatabaseType.PostgreSql)]
    [InlineData(DatabaseType.MySql)]
    [InlineData(DatabaseType.SQLite)]
    public async Task TestConnection_fails_on_a_wrong_server_or_path(DatabaseType type)
    {
        // A missing file for SQLite, port 1 for the servers, where nothing answers.
        var connection = type == DatabaseType.SQLite
            ? new DatabaseConnection { DatabaseType = type, Database = Path.Combine(TestEnvironment.DataHome, $"missing-{Guid.NewGuid():N}.db") }
            : Server(type, 1);
        var service = _factory.GetService(connection);
        Assert.False(await service.TestConnectionAsync(connection));
        // Port 0 must connect, so the service treats 0 as unset and uses the default port; for
        // SQLite the failed test must not create the missing file.
        if (type != DatabaseType.SQLite)
            Assert.True(await service.TestConnectionAsync(Server(type, 0)));
        else
            Assert.False(File.Exists(connection.Database));
    }

    private static DatabaseConnection Server(DatabaseType type, int port) => new()
    {
        DatabaseType = type, Server = "localhost", Port = port, Database = "cyrodex_test", Username = "cyrodex", Password = "cyrodex"
    };

    private async Task CreateTablesAsync(DatabaseConnection connection, string identity, string suffix, string engine)
    {
        // Rows go in through each provider's own ADO.NET connection, for servers with the
        // connection string built by the service under test.
        await using DbConnection db = connection.DatabaseType switch
        {
            DatabaseType.PostgreSql => new Npgsql.NpgsqlConnection(_factory.GetService(connection).BuildConnectionString(connection)),
            DatabaseType.MySql => new MySqlConnector.MySqlConnection(_factory.GetService(connection).BuildConnectionString(connection)),
            _ => new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={connection.Database}")
        };
        // All statements run in one Dapper call; the order row refers to customer id 1, the first
        // customer inserted, so identities must start at 1.
        await db.ExecuteAsync($@"
            CREATE TABLE customers{suffix} (id {identity}, name VARCHAR(100) NOT NULL, email VARCHAR(200)){engine};
            CREATE UNIQUE INDEX ix_email{suffix} ON customers{suffix} (email);
            CREATE TABLE orders{suffix} (id {identity}, customer_id INT NOT NULL REFERENCES customers{suffix} (id), total DECIMAL(10,2)){engine};
            INSERT INTO customers{suffix} (name, email) VALUES ('Ada', 'ada@example.com'), ('Bob', NULL);
            INSERT INTO orders{suffix} (customer_id, total) VALUES (1, 9.50);");
    }

    private async Task AssertServiceReadsAsync(DatabaseConnection connection, string customers, string orders)
    {
        var service = _factory.GetService(connection);
        Assert.True(await service.TestConnectionAsync(connection));

        var schema = await service.GetSchemaAsync(connection);
        var customerTable = schema.Tables.Single(t => t.TableName == customers);
        var orderTable = schema.Tables.Single(t => t.TableName == orders);
        Assert.Equal(new[] { "id", "name", "email" }, customerTable.Columns.Select(c => c.ColumnName));
        var id = customerTable.Columns[0];
        // id is both key and identity, name NOT NULL, email nullable.
        Assert.True(id.IsPrimaryKey && id.IsIdentity && !customerTable.Columns[1].IsNullable && customerTable.Columns[2].IsNullable);
        Assert.Equal(new[] { "id" }, customerTable.PrimaryKey!.Columns);
        // Only the unique email index is listed, not the primary key's index.
        var index = Assert.Single(customerTable.Indexes);
        Assert.True(index.IsUnique);
        Assert.Equal(new[] { "email" }, index.Columns);
        var foreignKey = Assert.Single(orderTable.ForeignKeys);
        Assert.Equal(("customer_id", "id"), (foreignKey.ColumnName, foreignKey.ReferencedColumn));
        // EndsWith lets the referenced table name carry a schema prefix.
        Assert.EndsWith(customers, foreignKey.ReferencedTable);
        // Row counts read along with the schema: two customers and one order.
        Assert.Equal((2L, 1L), (customerTable.RowCount, orderTable.RowCount));

        Assert.Equal(2, await service.GetTableRowCountAsync(connection, customers));
        // A sample of size 1 returns the first inserted row, keyed by column name.
        var sample = Assert.Single(await service.GetSampleDataAsync(connection, customers, 1));
        Assert.Equal("Ada", sample["name"]);
    }
}
