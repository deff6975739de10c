/*
 * Runs MigrationService from a SQLite source file into target databases created by
 * SqlServerStandInFixture, checking execution, cancellation, failure, validation and rollback.
 * SetupAsync writes the source tables and rows to a new temp file, asks the fixture for a new
 * target with TargetSql or a caller's script, and builds a plan from two approved mappings through
 * CreateMigrationPlanAsync, so each test starts from fresh databases. Copied data is checked by
 * reading the target back through SqlServerConnectionService.
 */
using CyroDex.Core.Enums;
using CyroDex.Core.Models;
using CyroDex.Core.Models.Mapping;
using CyroDex.Core.Models.Migration;
using CyroDex.Data.Services;
using Dapper;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;

namespace CyroDex.Tests;

/// <summary>
/// MigrationService as the program builds it, from a SQLite file into the SQL Server stand-in.
/// </summary>
public class MigrationServiceTests(SqlServerStandInFixture fixture) : IClassFixture<SqlServerStandInFixture>
{
    /// <summary>
    /// The target has no Nickname column, so that source column must end as a warning; Orders
    /// references Customers, which rollback has to respect.
    /// </summary>
    private const string TargetSql = """
        CREATE TABLE dbo.Customers (Id INT IDENTITY(1,1) PRIMARY KEY, Name NVARCHAR(100) NOT NULL, Active BIT, Joined DATETIME2, Balance DECIMAL(10,2));
        CREATE TABLE dbo.Orders (Id INT IDENTITY(1,1) PRIMARY KEY, CustomerId INT NOT NULL REFERENCES dbo.Customers(Id), Total DECIMAL(10,2));
        """;

    private readonly MigrationService _service = new(new DatabaseConnectionFactory(new ServiceCollection().BuildServiceProvider()));

    /// <summary>
    /// Calls its lambda directly on each Report, unlike Progress&lt;T&gt;, which may post to a
    /// captured context, so every recorded operation is present once the run returns.
    /// </summary>
    private sealed class Recorder(Action<MigrationProgress> report) : IProgress<MigrationProgress>
    {
        public void Report(MigrationProgress value) => report(value);
    }

    /// <summary>
    /// Maps main.&lt;table&gt; to dbo.&lt;table&gt; with identical column names, already approved.
    /// </summary>
    private static TableMapping Map(string table, params string[] columns) => new()
    {
        SourceTable = "main." + table,
        TargetTable = "dbo." + table,
        IsApproved = true,
        ColumnMappings = columns.Select(c => new ColumnMapping { SourceColumn = c, TargetColumn = c }).ToList()
    };

    private async Task<(DatabaseConnection Source, DatabaseConnection Target, MigrationPlan Plan)> SetupAsync(string targetSql = TargetSql)
    {
        var source = new DatabaseConnection { DatabaseType = DatabaseType.SQLite, Database = Path.Combine(Path.GetTempPath(), $"cyrodex-source-{Guid.NewGuid():N}.db") };
        await using (var conn = new SqliteConnection($"Data Source={source.Database}"))
            await conn.ExecuteAsync("""
                CREATE TABLE Customers (Id INTEGER PRIMARY KEY, Name TEXT, Active BIT, Joined DATETIME, Balance REAL, Nickname TEXT);
                CREATE TABLE Orders (Id INTEGER PRIMARY KEY, CustomerId INTEGER, Total REAL);
                INSERT INTO Customers VALUES (1, 'Ann', 1, '2024-01-02 03:04:05', 12.5, 'A'), (2, 'Bob', NULL, NULL, NULL, NULL);
                INSERT INTO Orders VALUES (10, 1, 9.99);
                """);
        var target = await fixture.NewDatabaseAsync(targetSql);
        var plan = await _service.CreateMigrationPlanAsync(source, target,
            [Map("Customers", "Id", "Name", "Active", "Joined", "Balance", "Nickname"), Map("Orders", "Id", "CustomerId", "Total")]);
        return (source, target, plan);
    }

    [Fact]
    public async Task Execute_copies_rows_with_nulls_and_converted_types_to_a_port_left_empty()
    {
        var (source, target, plan) = await SetupAsync();
        using var onDefaultPort = new CyroDex.Stubs.SqlServer.SqlServerStandIn(1433, fixture.DataFolder);
        onDefaultPort.Start();
        target.Port = 0;
        var operations = new List<string?>();

        var progress = await _service.ExecuteMigrationAsync(plan, source, target, new Recorder(p => operations.Add(p.CurrentOperation)));

        Assert.Equal(MigrationStatus.Completed, plan.Status);
        // Worked numbers: 2 customer rows plus 1 order row give the 3 total and processed rows
        // below, and the table index ends at 2 after two tables.
        Assert.Equal([("main.Customers", 2L), ("main.Orders", 1L)], progress.CompletedTables.Select(t => (t.TableName, t.RowsMigrated)));
        Assert.Equal((3L, 3L, 2), (progress.TotalRows, progress.TotalRowsProcessed, progress.CurrentTableIndex));
        Assert.Contains("Migrating main.Orders", operations);
        // Nickname exists only in the source, so the customers table reports it as a warning
        // instead of failing.
        Assert.Contains(progress.CompletedTables[0].Warnings, w => w.Contains("'Nickname'") && w.Contains("target column does not exist"));
        var rows = (await new SqlServerConnectionService().GetSampleDataAsync(target, "dbo.Customers")).ToList();
        // Values arrive in target types: integer 1 as true, the text date as DateTime, REAL 12.5
        // as decimal.
        Assert.Equal<object?>([1, "Ann", true, new DateTime(2024, 1, 2, 3, 4, 5), 12.5m], rows[0].Values);
        Assert.Equal<object?>([2, "Bob", null, null, null], rows[1].Values);
        var order = Assert.Single(await new SqlServerConnectionService().GetSampleDataAsync(target, "dbo.Orders"));
        Assert.Equal<object?>([10, 1, 9.99m], order.Values);
    }

    [Fact]
    public async Task A_cancelled_run_ends_failed()
    {
        var (source, target, plan) = await SetupAsync();

        // A token cancelled before the start ends the plan Failed with the single cancellation
        // message and no table copied.
        var progress = await _service.ExecuteMigrationAsync(plan, source, target, cancellationToken: new CancellationToken(true));

        Assert.Equal(MigrationStatus.Failed, plan.Status);
        Assert.Equal(["Migration was cancelled by user."], progress.Errors);
        Assert.Empty(progress.CompletedTables);
    }

    [Fact]
    public async Task Execute_fails_the_plan_on_an_unreachable_source_or_a_table_it_cannot_copy()
    {
        var (source, target, plan) = await SetupAsync();
        // Invoices exists in neither database; its mapping fails after validation leaves no
        // column, its error is the only one, and it fails the whole plan.
        plan.TableMappings.Add(Map("Invoices", "Id"));

        var progress = await _service.ExecuteMigrationAsync(plan, source, target);

        Assert.Equal(MigrationStatus.Failed, plan.Status);
        Assert.Equal(["Error migrating main.Invoices: No valid column mappings found after validation"], progress.Errors);

        // The source now points at a file that doesn't exist; CompletedAt is cleared first so the
        // check shows the failed run sets it again.
        source.Database = Path.Combine(Path.GetTempPath(), $"cyrodex-missing-{Guid.NewGuid():N}.db");
        plan.CompletedAt = null;
        progress = await _service.ExecuteMigrationAsync(plan, source, target);
        Assert.Equal(MigrationStatus.Failed, plan.Status);
        Assert.NotNull(plan.CompletedAt);
        Assert.StartsWith("Migration failed: ", Assert.Single(progress.Errors));
    }

    [Theory]
    [InlineData(DatabaseType.PostgreSql, 5432, "public")]
    [InlineData(DatabaseType.MySql, 3306, "cyrodex_test")]
    public async Task Execute_reads_a_MySql_or_PostgreSql_source(DatabaseType type, int port, string schema)
    {
        // The source table is created on a live server with a random suffix; the mapping's schema
        // is public for PostgreSQL and the database name for MySQL.
        var source = new DatabaseConnection { DatabaseType = type, Server = "localhost", Port = port, Database = "cyrodex_test", Username = "cyrodex", Password = "cyrodex" };
        var table = "people" + Guid.NewGuid().ToString("N")[..8];
        var connectionString = new DatabaseConnectionFactory(null!).GetService(source).BuildConnectionString(source);
        await using (System.Data.Common.DbConnection conn = type == DatabaseType.MySql ? new MySqlConnector.MySqlConnection(connectionString) : new Npgsql.NpgsqlConnection(connectionString))
            await conn.ExecuteAsync($"CREATE TABLE {table} (id INT PRIMARY KEY, name VARCHAR(100)); INSERT INTO {table} VALUES (1, 'Ann');");
        var target = await fixture.NewDatabaseAsync("CREATE TABLE dbo.People (Id INT PRIMARY KEY, Name NVARCHAR(100))");
        var mapping = new TableMapping { SourceTable = $"{schema}.{table}", TargetTable = "dbo.People", ColumnMappings = [new() { SourceColumn = "id", TargetColumn = "Id" }, new() { SourceColumn = "name", TargetColumn = "Name" }] };
        var plan = await _service.CreateMigrationPlanAsync(source, target, [mapping]);

        var progress = await _service.ExecuteMigrationAsync(plan, source, target);

        Assert.Empty(progress.Errors);
        var row = Assert.Single(await new SqlServerConnectionService().GetSampleDataAsync(target, "dbo.People"));
        Assert.Equal<object?>([1, "Ann"], row.Values);
    }

    [Fact]
    public async Task Validate_fails_when_the_target_cannot_be_reached()
    {
        var (source, target, plan) = await SetupAsync();
        // The target's port is changed so nothing answers there.
        target.Port = SqlServerStandInFixture.FreePort();

        // Validation returns false and records exactly one Error issue in the Connection category.
        Assert.False(await _service.ValidateMigrationAsync(plan, source, target));
        var issue = Assert.Single(plan.Issues);
        Assert.Equal((MigrationIssueSeverity.Error, "Connection"), (issue.Severity, issue.Category));
    }

    [Fact]
    public async Task Validate_only_warns_on_unapproved_mappings_and_notes_missing_tables()
    {
        var (source, target, plan) = await SetupAsync();
        // An unapproved mapping and a mapping for a table missing on both sides still validate as
        // true: one Approval warning, then one Schema note each for the missing source and target
        // table.
        plan.TableMappings[0].IsApproved = false;
        plan.TableMappings.Add(Map("Invoices"));

        Assert.True(await _service.ValidateMigrationAsync(plan, source, target));
        Assert.Equal(
            [(MigrationIssueSeverity.Warning, "Approval", "main.Customers"), (MigrationIssueSeverity.Info, "Schema", "main.Invoices"), (MigrationIssueSeverity.Info, "Schema", "dbo.Invoices")],
            plan.Issues.Select(i => (i.Severity, i.Category, i.AffectedTable)));
    }

    [Fact]
    public async Task Rollback_empties_the_target_tables_children_first()
    {
        // IDENTITY_INSERT lets the customer take Id 1 so the order can refer to it; deleting
        // customers before orders would break that foreign key.
        var (_, target, plan) = await SetupAsync(TargetSql + """
            SET IDENTITY_INSERT dbo.Customers ON;
            INSERT INTO dbo.Customers (Id, Name) VALUES (1, N'Ann');
            INSERT INTO dbo.Orders (CustomerId) VALUES (1);
            """);

        // Rollback needs only the target; it sets RolledBack, records no issue and leaves both
        // tables empty.
        await _service.RollbackMigrationAsync(plan, target);

        Assert.Equal(MigrationStatus.RolledBack, plan.Status);
        Assert.Empty(plan.Issues);
        var service = new SqlServerConnectionService();
        Assert.Equal((0L, 0L), (await service.GetTableRowCountAsync(target, "dbo.Customers"), await service.GetTableRowCountAsync(target, "dbo.Orders")));
    }
}
