using CyroDex.Core.Enums;
using CyroDex.Core.Models;
using CyroDex.Data.Services;

namespace CyroDex.Tests;

public class SqlServerConnectionServiceTests(SqlServerStandInFixture fixture) : IClassFixture<SqlServerStandInFixture>
{
    private readonly SqlServerConnectionService _service = new();

    [Fact]
    public async Task Schema_row_count_and_sample_data_are_read_from_the_server()
    {
        // The setup gives Customers two rows with explicit Ids through IDENTITY_INSERT and leaves
        // Orders empty, so the expected row counts are 2 and 0.
        var c = await fixture.NewDatabaseAsync("""
            CREATE TABLE dbo.Customers (Id INT IDENTITY(1,1) PRIMARY KEY, Name NVARCHAR(100) NOT NULL, Email NVARCHAR(MAX));
            CREATE UNIQUE INDEX IX_Customers_Name ON dbo.Customers (Name);
            CREATE TABLE dbo.Orders (Id INT IDENTITY(1,1) PRIMARY KEY, CustomerId INT NOT NULL REFERENCES dbo.Customers(Id), Total DECIMAL(10,2));
            SET IDENTITY_INSERT dbo.Customers ON;
            INSERT INTO dbo.Customers (Id, Name) VALUES (1, N'Ann'), (2, N'Bob');
            """);

        Assert.True(await _service.TestConnectionAsync(c));
        var tables = (await _service.GetSchemaAsync(c)).Tables;
        var customers = tables.Single(t => t.FullName == "dbo.Customers");
        var orders = tables.Single(t => t.FullName == "dbo.Orders");
        Assert.Equal(["Id"], customers.PrimaryKey!.Columns);
        // The three tuples follow column order Id, Name, Email: Id is identity, primary key and
        // not null; Name is not null; Email is nullable.
        Assert.Equal([(true, true, false), (false, false, false), (false, false, true)],
            customers.Columns.Select(col => (col.IsIdentity, col.IsPrimaryKey, col.IsNullable)));
        Assert.Equal(("nvarchar", 100), (customers.Columns[1].DataType, customers.Columns[1].MaxLength));
        // DECIMAL(10,2) must come back as precision 10 and scale 2.
        Assert.Equal(("decimal", 10, 2), (orders.Columns[2].DataType, orders.Columns[2].Precision, orders.Columns[2].Scale));
        var index = Assert.Single(customers.Indexes);
        Assert.Equal(("IX_Customers_Name", true, "Name"), (index.IndexName, index.IsUnique, Assert.Single(index.Columns)));
        var fk = Assert.Single(orders.ForeignKeys);
        // Here the referenced table is schema-qualified as dbo.Customers, unlike the bare name
        // SQLite gives.
        Assert.Equal(("CustomerId", "dbo.Customers", "Id"), (fk.ColumnName, fk.ReferencedTable, fk.ReferencedColumn));
        // GetSchemaAsync fills RowCount itself, with no separate count call.
        Assert.Equal((2L, 0L), (customers.RowCount, orders.RowCount));
        Assert.Equal(2, await _service.GetTableRowCountAsync(c, "dbo.Customers"));
        var row = Assert.Single(await _service.GetSampleDataAsync(c, "dbo.Customers", 1));
        // With a limit of 1, only Ann's row comes back, and the unset Email is read as null.
        Assert.Equal<object?>([1, "Ann", null], row.Values);
    }

    [Fact]
    public async Task TestConnection_is_false_when_nothing_listens()
    {
        // FreePort binds to port 0 and releases the port, so nothing should be listening there.
        var c = new DatabaseConnection { DatabaseType = DatabaseType.SqlServer, Server = "127.0.0.1", Port = SqlServerStandInFixture.FreePort(), Database = "x" };
        Assert.False(await _service.TestConnectionAsync(c));
    }

    [Fact]
    public void Connection_string_defaults_the_port_and_uses_Windows_authentication_when_asked()
    {
        // No Port is set, so the default 1433 is expected. Integrated security must leave out User
        // ID even though a Username is given.
        var text = _service.BuildConnectionString(new DatabaseConnection { Server = "db", Database = "shop", Username = "u", UseIntegratedSecurity = true });
        Assert.Contains("Data Source=db,1433", text);
        Assert.Contains("Integrated Security=True", text);
        Assert.DoesNotContain("User ID", text);
    }
}
