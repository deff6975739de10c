/*
 * Copies rows from one database into another according to a plan of table mappings, with a script
 * preview, validation and a row-deleting rollback around that copy. Plan building fills in missing
 * execution orders, and validation tests both connections and records issues on the plan.
 * Execution walks the mappings in execution order; for each table it reads the valid mapped
 * columns from the source and inserts them into the target in batches, converting values as it
 * goes. One MigrationProgress object is shared and mutated by the table loop, and is reported
 * after each table and each full batch.
 */
using System.Data.Common;
using System.Text;
using Dapper;
using CyroDex.Core.Enums;
using CyroDex.Core.Interfaces;
using CyroDex.Core.Models;
using CyroDex.Core.Models.Migration;
using CyroDex.Core.Models.Mapping;
using CyroDex.Core.Models.Schema;

namespace CyroDex.Data.Services;

public class MigrationService : IMigrationService
{
    /// <summary>
    /// Supplies the per-type connection services used for schema reads and connection tests. Row
    /// copying and rollback instead use connections opened by CreateConnectionAsync.
    /// </summary>
    private readonly DatabaseConnectionFactory _connectionFactory;
    /// <summary>
    /// Rows held in memory before InsertBatchAsync writes them. It also sets how often progress is
    /// reported within a table: once per full batch.
    /// </summary>
    private const int BatchSize = 1000;

    public MigrationService(DatabaseConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    /// <summary>
    /// The plan wraps the caller's own list, so the ExecutionOrder values assigned below are
    /// written onto the mapping objects the caller holds. No work is asynchronous; the result comes
    /// back as an already completed task.
    /// </summary>
    public Task<MigrationPlan> CreateMigrationPlanAsync(
        DatabaseConnection source,
        DatabaseConnection target,
        List<TableMapping> mappings)
    {
        var plan = new MigrationPlan
        {
            SourceConnectionId = source.Id,
            TargetConnectionId = target.Id,
            TableMappings = mappings,
            Status = MigrationStatus.NotStarted
        };

        // Assign execution order by list position where none is set
        for (int i = 0; i < mappings.Count; i++)
        {
            // Example: orders 0, 5, 0 become 1, 5, 3. Explicit orders are kept, so a filled-in
            // value can equal one already set (0, 1 becomes 1, 1). The stable OrderBy used later
            // then falls back to list position.
            if (mappings[i].ExecutionOrder == 0)
            {
                mappings[i].ExecutionOrder = i + 1;
            }
        }

        return Task.FromResult(plan);
    }

    /// <summary>
    /// Produces text only and runs nothing against a database. Each mapping becomes one INSERT ...
    /// SELECT, emitted in ExecutionOrder, under a header stamped with the current UTC time and the
    /// plan id.
    /// </summary>
    public Task<string> GenerateMigrationScriptAsync(MigrationPlan plan)
    {
        var script = new StringBuilder();
        
        script.AppendLine("-- CyroDex Migration Script");
        script.AppendLine($"-- Generated: {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC");
        script.AppendLine($"-- Plan ID: {plan.Id}");
        script.AppendLine();
        script.AppendLine("-- WARNING: This is a preview script. Actual execution may differ.");
        script.AppendLine("-- Review carefully before running manually.");
        script.AppendLine();

        foreach (var mapping in plan.TableMappings.OrderBy(m => m.ExecutionOrder))
        {
            script.AppendLine($"-- Table: {mapping.SourceTable} -> {mapping.TargetTable}");
            script.AppendLine($"-- Confidence: {mapping.Confidence}");
            
            // Both sequences come from ColumnMappings in the same order, so the nth INSERT column
            // lines up with the nth SELECT expression. A mapping with a TransformExpression emits
            // that expression aliased to the target column instead of the bracketed source column.
            var columns = mapping.ColumnMappings.Select(cm => cm.TargetColumn);
            var values = mapping.ColumnMappings.Select(cm =>
                !string.IsNullOrEmpty(cm.TransformExpression)
                    ? $"{cm.TransformExpression} AS [{cm.TargetColumn}]"
                    : $"[{cm.SourceColumn}]"
            );

            // Table names are written exactly as the mapping holds them, without brackets, while
            // column names are bracketed. GO closes each table's statement as a separate batch.
            script.AppendLine($@"
INSERT INTO {mapping.TargetTable} (
    {string.Join(",\n    ", columns.Select(c => $"[{c}]"))}
)
SELECT
    {string.Join(",\n    ", values)}
FROM {mapping.SourceTable};
GO
");
        }

        return Task.FromResult(script.ToString());
    }

    /// <summary>
    /// Runs the plan and returns the progress object, whose Errors decide the final status.
    /// MigrateTableAsync catches and records failures inside a table's copy, so one failed table
    /// does not stop the later ones. A failed schema read, a cancellation between tables or an
    /// exception outside a table's copy ends the loop and goes to the handlers below.
    /// </summary>
    public async Task<MigrationProgress> ExecuteMigrationAsync(
        MigrationPlan plan,
        DatabaseConnection source,
        DatabaseConnection target,
        IProgress<MigrationProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var migrationProgress = new MigrationProgress
        {
            MigrationPlanId = plan.Id,
            StartTime = DateTime.UtcNow,
            TotalTables = plan.TableMappings.Count
        };

        // These are set on the caller's plan object. Status stays Migrating until the try block
        // settles it, and CompletedAt is written in the finally block whatever the outcome.
        plan.Status = MigrationStatus.Migrating;
        plan.StartedAt = DateTime.UtcNow;

        var sourceService = _connectionFactory.GetService(source);
        var targetService = _connectionFactory.GetService(target);

        // The source schema is read once and shared by every table, both for the row-count totals
        // and for source column validation. A mapping whose table is not found counts 0; for
        // example, tables of 500 and 300 rows plus one unknown name give TotalRows 800.
        try
        {
            // Get source schema for row counts
            var sourceSchema = await sourceService.GetSchemaAsync(source);

            // Calculate total rows
            migrationProgress.TotalRows = plan.TableMappings.Sum(m =>
                sourceSchema.Tables.FirstOrDefault(t => t.FullName == m.SourceTable)?.RowCount ?? 0);

            foreach (var mapping in plan.TableMappings.OrderBy(m => m.ExecutionOrder))
            {
                // A cancellation raised while a table is being read is caught inside
                // MigrateTableAsync as that table's error. This check then stops the loop before
                // the next table and lands in the cancellation handler below.
                cancellationToken.ThrowIfCancellationRequested();

                var tableResult = await MigrateTableAsync(
                    source, target, mapping, sourceSchema, migrationProgress, progress, cancellationToken);
                
                migrationProgress.CompletedTables.Add(tableResult);
                // CurrentTableIndex counts finished tables, whether they succeeded or not. This
                // report also covers the table's last partial batch, which MigrateTableAsync does
                // not report itself.
                migrationProgress.CurrentTableIndex++;
                progress?.Report(migrationProgress);
            }

            // Table failures reach this method only as entries in progress Errors, so any one of
            // them marks the whole plan Failed, even when other tables copied fully.
            plan.Status = migrationProgress.Errors.Any()
                ? MigrationStatus.Failed
                : MigrationStatus.Completed;
        }
        catch (OperationCanceledException)
        {
            plan.Status = MigrationStatus.Failed;
            // Rows already inserted before the cancellation stay in the target. Nothing here
            // undoes them; RollbackMigrationAsync is a separate call.
            migrationProgress.Errors.Add("Migration was cancelled by user.");
        }
        catch (Exception ex)
        {
            plan.Status = MigrationStatus.Failed;
            migrationProgress.Errors.Add($"Migration failed: {ex.Message}");
        }
        finally
        {
            plan.CompletedAt = DateTime.UtcNow;
        }

        return migrationProgress;
    }

    /// <summary>
    /// A failed connection test returns false at once, before the approval and schema checks run.
    /// Unapproved mappings are Warnings and missing tables are Info, so neither makes the result
    /// false. The final check reads every issue on the plan, including any added before this call.
    /// </summary>
    public async Task<bool> ValidateMigrationAsync(
        MigrationPlan plan,
        DatabaseConnection source,
        DatabaseConnection target)
    {
        var sourceService = _connectionFactory.GetService(source);
        var targetService = _connectionFactory.GetService(target);

        // Test connections
        if (!await sourceService.TestConnectionAsync(source))
        {
            plan.Issues.Add(new MigrationIssue
            {
                Severity = MigrationIssueSeverity.Error,
                Category = "Connection",
                Description = "Cannot connect to source database"
            });
            return false;
        }

        if (!await targetService.TestConnectionAsync(target))
        {
            plan.Issues.Add(new MigrationIssue
            {
                Severity = MigrationIssueSeverity.Error,
                Category = "Connection",
                Description = "Cannot connect to target database"
            });
            return false;
        }

        // Check if all mappings are approved
        var unapprovedMappings = plan.TableMappings.Where(m => !m.IsApproved).ToList();
        if (unapprovedMappings.Any())
        {
            foreach (var mapping in unapprovedMappings)
            {
                plan.Issues.Add(new MigrationIssue
                {
                    Severity = MigrationIssueSeverity.Warning,
                    Category = "Approval",
                    AffectedTable = mapping.SourceTable,
                    Description = $"Table mapping not approved: {mapping.SourceTable} -> {mapping.TargetTable}"
                });
            }
        }

        // Validate schema compatibility
        var sourceSchema = await sourceService.GetSchemaAsync(source);
        var targetSchema = await targetService.GetSchemaAsync(target);

        foreach (var mapping in plan.TableMappings)
        {
            // Tables are matched by exact FullName, the same key that execution uses. A name
            // missing here also counts zero rows during execution, and its table fails there
            // because no source columns are found.
            var sourceTable = sourceSchema.Tables.FirstOrDefault(t => t.FullName == mapping.SourceTable);
            var targetTable = targetSchema.Tables.FirstOrDefault(t => t.FullName == mapping.TargetTable);

            if (sourceTable == null)
            {
                plan.Issues.Add(new MigrationIssue
                {
                    Severity = MigrationIssueSeverity.Info,
                    Category = "Schema",
                    AffectedTable = mapping.SourceTable,
                    Description = $"Source table not found: {mapping.SourceTable}"
                });
            }

            if (targetTable == null)
            {
                plan.Issues.Add(new MigrationIssue
                {
                    Severity = MigrationIssueSeverity.Info,
                    Category = "Schema",
                    AffectedTable = mapping.TargetTable,
                    Description = $"Target table not found: {mapping.TargetTable}"
                });
            }
        }

        return !plan.Issues.Any(i => i.Severity == MigrationIssueSeverity.Error);
    }

    /// <summary>
    /// Each table gets its own connection and its own try block, so a failed open or delete on one
    /// table still lets the remaining tables be processed.
    /// </summary>
    public async Task RollbackMigrationAsync(MigrationPlan plan, DatabaseConnection target)
    {
        // Rollback by deleting rows in reverse execution order
        var failed = false;
        foreach (var mapping in plan.TableMappings.OrderByDescending(m => m.ExecutionOrder))
        {
            try
            {
                // The DELETE has no filter, so it empties the table, including any rows that were
                // there before the migration ran.
                await using var connection = await CreateConnectionAsync(target);
                
                // Simple rollback: delete all rows from target table
                await connection.ExecuteAsync($"DELETE FROM {mapping.TargetTable}");
            }
            catch (Exception ex)
            {
                // A failure is logged as an Error and the remaining tables are still processed;
                // the plan is marked Failed rather than RolledBack if any delete failed.
                failed = true;
                plan.Issues.Add(new MigrationIssue
                {
                    Severity = MigrationIssueSeverity.Error,
                    Category = "Rollback",
                    AffectedTable = mapping.TargetTable,
                    Description = $"Rollback failed for table {mapping.TargetTable}: {ex.Message}"
                });
            }
        }

        plan.Status = failed ? MigrationStatus.Failed : MigrationStatus.RolledBack;
    }

    /// <summary>
    /// Copies one table and names the result after the source table. Any exception inside the try
    /// becomes a failed result plus a line in the shared progress Errors; that line is how
    /// ExecuteMigrationAsync learns the table failed.
    /// </summary>
    private async Task<TableMigrationResult> MigrateTableAsync(
        DatabaseConnection source,
        DatabaseConnection target,
        TableMapping mapping,
        DatabaseSchema sourceSchema,
        MigrationProgress progress,
        IProgress<MigrationProgress>? progressReporter,
        CancellationToken cancellationToken)
    {
        var result = new TableMigrationResult
        {
            TableName = mapping.SourceTable
        };

        var startTime = DateTime.UtcNow;

        // These fields of the shared progress object are reset for each table.
        // CurrentTableTotalRows comes from the schema's RowCount and is 0 for a table not found
        // there.
        progress.CurrentTable = mapping.SourceTable;
        progress.CurrentOperation = $"Migrating {mapping.SourceTable}";

        // Initialize current table row tracking
        progress.CurrentTableRowsProcessed = 0;
        var sourceTable = sourceSchema.Tables.FirstOrDefault(t => t.FullName == mapping.SourceTable);
        progress.CurrentTableTotalRows = sourceTable?.RowCount ?? 0;

        progressReporter?.Report(progress);

        try
        {
            // Both connections are opened for this table alone and disposed when the try block
            // exits, including on error.
            await using var sourceConn = await CreateConnectionAsync(source);
            await using var targetConn = await CreateConnectionAsync(target);

            // Get target table schema to validate columns exist
            var targetTableSchema = await GetTargetTableSchemaAsync(targetConn, mapping.TargetTable);

            // Pre-validate column mappings and filter out invalid ones
            var validColumnMappings = ValidateAndFilterColumnMappings(
                mapping,
                sourceTable,
                targetTableSchema,
                result);

            // When every column is filtered out, the table is skipped before any connection work
            // on identity insert, and it counts as a failed table whose error fails the plan.
            if (!validColumnMappings.Any())
            {
                result.Success = false;
                result.Errors.Add("No valid column mappings found after validation");
                progress.Errors.Add($"Error migrating {mapping.SourceTable}: No valid column mappings found after validation");
                return result;
            }

            // Build SELECT query using valid columns only
            var sourceColumns = validColumnMappings.Select(cm => QuoteIdentifier(sourceConn, cm.SourceColumn));
            var selectQuery = $"SELECT {string.Join(", ", sourceColumns)} FROM {mapping.SourceTable}";

            // Check if target table has identity columns that need to be handled
            var hasIdentityInsert = validColumnMappings.Any(cm =>
                targetTableSchema.Any(t => 
                    t.ColumnName.Equals(cm.TargetColumn, StringComparison.OrdinalIgnoreCase) && 
                    t.IsIdentity));

            // Enable identity insert if needed (SQL Server specific)
            if (hasIdentityInsert && target.DatabaseType == DatabaseType.SqlServer)
            {
                // SQL Server's IDENTITY_INSERT applies per session, so it is set on targetConn,
                // the same connection InsertBatchAsync uses. An error from the SET is swallowed
                // and the copy continues either way.
                try
                {
                    await targetConn.ExecuteAsync($"SET IDENTITY_INSERT {mapping.TargetTable} ON");
                }
                catch
                {
                    // Ignore errors - table might not have identity columns
                }
            }

            try
            {
                // Read in batches
                await using var reader = await sourceConn.ExecuteReaderAsync(selectQuery);
                var batch = new List<Dictionary<string, object?>>();

                while (reader.Read())
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    var row = new Dictionary<string, object?>();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        var value = reader.GetValue(i);
                        // By construction the reader has one field per valid mapping. Rows are
                        // keyed by target column name, so if two mappings point at the same target
                        // column, the later mapping's value replaces the earlier one.
                        var colMapping = validColumnMappings.ElementAtOrDefault(i);
                        
                        if (colMapping != null)
                        {
                            var targetColName = colMapping.TargetColumn;
                            var targetCol = targetTableSchema.FirstOrDefault(c => 
                                c.ColumnName.Equals(targetColName, StringComparison.OrdinalIgnoreCase));
                            
                            // Convert value to match target column type
                            row[targetColName] = ConvertValueForTarget(value, targetCol);
                        }
                    }

                    batch.Add(row);

                    // Example with 2,500 rows: batches of 1,000 and 1,000 are written here and 500
                    // in the remainder block below. Progress is reported at 1,000 and 2,000; the
                    // last 500 show only in the caller's report after the table.
                    if (batch.Count >= BatchSize)
                    {
                        await InsertBatchAsync(targetConn, validColumnMappings, mapping.TargetTable, batch, targetTableSchema);
                        // Counters advance only after a whole batch is written. InsertBatchAsync
                        // inserts row by row, so a failure mid-batch leaves that batch's earlier
                        // rows in the target without counting them.
                        result.RowsMigrated += batch.Count;
                        progress.CurrentTableRowsProcessed += batch.Count;
                        progress.TotalRowsProcessed += batch.Count;
                        progressReporter?.Report(progress);
                        batch.Clear();
                    }
                }

                // Insert remaining rows
                if (batch.Any())
                {
                    await InsertBatchAsync(targetConn, validColumnMappings, mapping.TargetTable, batch, targetTableSchema);
                    result.RowsMigrated += batch.Count;
                    progress.CurrentTableRowsProcessed += batch.Count;
                    progress.TotalRowsProcessed += batch.Count;
                }

                // Reached only after every row has been read and inserted.
                result.Success = true;
            }
            finally
            {
                // Disable identity insert if we enabled it
                if (hasIdentityInsert && target.DatabaseType == DatabaseType.SqlServer)
                {
                    // Runs when the copy fails or is cancelled too, under the same condition that
                    // turned the setting on. Errors are swallowed so they cannot replace the
                    // original exception.
                    try
                    {
                        await targetConn.ExecuteAsync($"SET IDENTITY_INSERT {mapping.TargetTable} OFF");
                    }
                    catch
                    {
                        // Ignore errors
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Rows inserted before the exception stay in the target. RowsMigrated keeps the count
            // of batches completed up to that point.
            result.Success = false;
            result.Errors.Add(ex.Message);
            progress.Errors.Add($"Error migrating {mapping.SourceTable}: {ex.Message}");
        }

        result.Duration = DateTime.UtcNow - startTime;
        return result;
    }

    /// <summary>
    /// Sends one parameterised INSERT per row, with parameters p0..pn in column order. Nulls and
    /// missing keys are filled in this order: the mapping's DefaultValue string, then a type
    /// default for a known non-nullable column, otherwise null. Example: a null bound for a
    /// non-nullable int column with no DefaultValue sends 0.
    /// </summary>
    private async Task InsertBatchAsync(
        DbConnection targetConn, 
        List<ColumnMapping> columnMappings, 
        string targetTable, 
        List<Dictionary<string, object?>> batch,
        List<TargetColumnInfo> targetTableSchema)
    {
        if (!batch.Any()) return;

        var targetColumns = columnMappings.Select(cm => cm.TargetColumn).ToList();
        var paramNames = targetColumns.Select((c, i) => $"@p{i}").ToList();

        var insertQuery = $@"
            INSERT INTO {targetTable}
            ({string.Join(", ", targetColumns.Select(c => QuoteIdentifier(targetConn, c)))})
            VALUES ({string.Join(", ", paramNames)})";

        foreach (var row in batch)
        {
            var parameters = new DynamicParameters();
            for (int i = 0; i < targetColumns.Count; i++)
            {
                var targetColName = targetColumns[i];
                // A key is absent when the row read did not hold that target column. That case is
                // treated the same as a null value.
                var value = row.ContainsKey(targetColName) ? row[targetColName] : null;
                
                // Handle null values and DBNull
                if (value == null)
                {
                    // Check if column allows nulls
                    var colMapping = columnMappings.FirstOrDefault(cm => cm.TargetColumn == targetColName);
                    var targetCol = targetTableSchema.FirstOrDefault(c => 
                        c.ColumnName.Equals(targetColName, StringComparison.OrdinalIgnoreCase));
                    
                    // DefaultValue goes in as a string parameter, whatever the column's type.
                    if (!string.IsNullOrEmpty(colMapping?.DefaultValue))
                    {
                        value = colMapping.DefaultValue;
                    }
                    else if (targetCol != null && !targetCol.IsNullable)
                    {
                        // Use default value based on data type
                        value = GetDefaultValueForType(targetCol.DataType);
                    }
                }
                
                // Dapper accepts the name without the @ prefix and binds it to @p{i} in the query
                // text.
                parameters.Add($"p{i}", value);
            }

            await targetConn.ExecuteAsync(insertQuery, parameters);
        }
    }

    /// <summary>
    /// Applied only to column names; this class puts table names into SQL text exactly as the
    /// mapping holds them.
    /// </summary>
    private static string QuoteIdentifier(DbConnection connection, string name) => connection switch
    {
        // Brackets are SQL Server's and SQLite's; MySQL quotes with backticks, PostgreSQL with double quotes.
        MySqlConnector.MySqlConnection => MySqlConnectionService.QuoteIdentifier(name),
        Npgsql.NpgsqlConnection => PostgreSqlConnectionService.QuoteIdentifier(name),
        _ => $"[{name}]"
    };

    /// <summary>
    /// Splits on every dot. "sales.Orders" gives schema sales and table Orders, "Orders" gives dbo
    /// and Orders, and with three parts only the first two are used. The identity flag comes from
    /// SQL Server's OBJECT_ID and COLUMNPROPERTY. A table that is not found yields an empty list,
    /// and then every column mapping fails validation.
    /// </summary>
    private async Task<List<TargetColumnInfo>> GetTargetTableSchemaAsync(DbConnection connection, string tableName)
    {
        var columns = new List<TargetColumnInfo>();
        var parts = tableName.Split('.');
        var schema = parts.Length > 1 ? parts[0] : "dbo";
        var table = parts.Length > 1 ? parts[1] : parts[0];

        var query = @"
            SELECT 
                c.COLUMN_NAME,
                c.DATA_TYPE,
                c.IS_NULLABLE,
                CASE WHEN pk.COLUMN_NAME IS NOT NULL THEN 1 ELSE 0 END AS IS_PRIMARY_KEY,
                COLUMNPROPERTY(OBJECT_ID(c.TABLE_SCHEMA + '.' + c.TABLE_NAME), c.COLUMN_NAME, 'IsIdentity') AS IS_IDENTITY
            FROM INFORMATION_SCHEMA.COLUMNS c
            LEFT JOIN (
                SELECT ku.TABLE_SCHEMA, ku.TABLE_NAME, ku.COLUMN_NAME
                FROM INFORMATION_SCHEMA.TABLE_CONSTRAINTS tc
                JOIN INFORMATION_SCHEMA.KEY_COLUMN_USAGE ku
                    ON tc.CONSTRAINT_NAME = ku.CONSTRAINT_NAME
                WHERE tc.CONSTRAINT_TYPE = 'PRIMARY KEY'
            ) pk ON c.TABLE_SCHEMA = pk.TABLE_SCHEMA
                AND c.TABLE_NAME = pk.TABLE_NAME
                AND c.COLUMN_NAME = pk.COLUMN_NAME
            WHERE c.TABLE_SCHEMA = @Schema AND c.TABLE_NAME = @TableName";

        // Rows come back as Dapper dynamic objects whose members are the column aliases in the
        // query.
        var results = await connection.QueryAsync(query, new { Schema = schema, TableName = table });
        
        foreach (var col in results)
        {
            columns.Add(new TargetColumnInfo
            {
                ColumnName = col.COLUMN_NAME,
                DataType = col.DATA_TYPE,
                IsNullable = col.IS_NULLABLE == "YES",
                IsPrimaryKey = col.IS_PRIMARY_KEY == 1,
                IsIdentity = col.IS_IDENTITY == 1
            });
        }

        return columns;
    }

    /// <summary>
    /// Checks each mapping in turn for an existing target column, an existing source column and
    /// compatible types. The first failed check adds a Warning, not an error, and drops the
    /// mapping, so the table can still succeed with fewer columns. The result keeps the original
    /// order, which the SELECT and the read loop depend on. A null sourceTable drops every mapping.
    /// </summary>
    private List<ColumnMapping> ValidateAndFilterColumnMappings(
        TableMapping mapping,
        TableSchema? sourceTable,
        List<TargetColumnInfo> targetTableSchema,
        TableMigrationResult result)
    {
        var validMappings = new List<ColumnMapping>();

        foreach (var colMapping in mapping.ColumnMappings)
        {
            // Validate target column exists
            var targetCol = targetTableSchema.FirstOrDefault(c => 
                c.ColumnName.Equals(colMapping.TargetColumn, StringComparison.OrdinalIgnoreCase));
            
            if (targetCol == null)
            {
                result.Warnings.Add($"Skipping column '{colMapping.SourceColumn}' -> '{colMapping.TargetColumn}': target column does not exist");
                continue;
            }

            // Validate source column exists
            var sourceCol = sourceTable?.Columns.FirstOrDefault(c => 
                c.ColumnName.Equals(colMapping.SourceColumn, StringComparison.OrdinalIgnoreCase));
            
            if (sourceCol == null)
            {
                result.Warnings.Add($"Skipping column '{colMapping.SourceColumn}': source column does not exist");
                continue;
            }

            // Check for data type compatibility
            if (!AreTypesCompatible(sourceCol.DataType, targetCol.DataType))
            {
                result.Warnings.Add($"Skipping column '{colMapping.SourceColumn}' ({sourceCol.DataType}) -> '{colMapping.TargetColumn}' ({targetCol.DataType}): incompatible data types");
                continue;
            }

            validMappings.Add(colMapping);
        }

        return validMappings;
    }

    /// <summary>
    /// Lowercases both names, then accepts an exact match or two names in the same family. The
    /// string, decimal-like and date families match by substring, so "varchar" to "ntext" and
    /// "datetime2" to "time" pass. The integer family needs exact names: "int" to "bigint" passes,
    /// but "int" to "decimal" returns false.
    /// </summary>
    private static bool AreTypesCompatible(string sourceType, string targetType)
    {
        var source = sourceType.ToLowerInvariant();
        var target = targetType.ToLowerInvariant();

        // Exact match
        if (source == target) return true;

        // String types
        var stringTypes = new[] { "varchar", "nvarchar", "char", "nchar", "text", "ntext" };
        if (stringTypes.Any(t => source.Contains(t)) && stringTypes.Any(t => target.Contains(t)))
            return true;

        // Numeric types
        var intTypes = new[] { "int", "integer", "bigint", "smallint", "tinyint" };
        if (intTypes.Any(t => source == t) && intTypes.Any(t => target == t))
            return true;

        var floatTypes = new[] { "decimal", "numeric", "money", "smallmoney", "float", "real" };
        if (floatTypes.Any(t => source.Contains(t)) && floatTypes.Any(t => target.Contains(t)))
            return true;

        // Date types
        var dateTypes = new[] { "datetime", "datetime2", "date", "time", "smalldatetime", "datetimeoffset" };
        if (dateTypes.Any(t => source.Contains(t)) && dateTypes.Any(t => target.Contains(t)))
            return true;

        // Boolean types
        if (source == "bit" && target == "bit")
            return true;

        return false;
    }

    /// <summary>
    /// Returns null for database nulls so InsertBatchAsync's default handling applies, and returns
    /// the raw value when the target column is unknown. Only bit, names containing datetime or
    /// exactly date, the four decimal-like names and the four integer names are converted. Float,
    /// real, time and character types pass through unchanged.
    /// </summary>
    private static object? ConvertValueForTarget(object? value, TargetColumnInfo? targetCol)
    {
        if (value == null || value == DBNull.Value)
            return null;

        if (targetCol == null)
            return value;

        var targetType = targetCol.DataType.ToLowerInvariant();

        try
        {
            // Convert based on target type
            if (targetType == "bit")
            {
                // Convert to boolean - handle various inputs
                if (value is bool boolVal)
                    return boolVal;
                // Only Int32 is caught here; longs, shorts and other numbers reach
                // Convert.ToBoolean, which gives true for any non-zero value. For strings, only
                // "1" and "true" in any case give true, so "yes" gives false.
                if (value is int intVal)
                    return intVal != 0;
                if (value is string strVal)
                    return strVal == "1" || strVal.Equals("true", StringComparison.OrdinalIgnoreCase);
                
                // Convert.ToBoolean throws on strings other than "true"/"false", but strings are
                // handled above; other types that fail drop to the catch and fail the table.
                return Convert.ToBoolean(value);
            }
            else if (targetType.Contains("datetime") || targetType == "date")
            {
                // Ensure datetime values are proper DateTime objects
                if (value is DateTime dt)
                    return dt;
                // DateTimeOffset is not IConvertible, so Convert.ToDateTime would throw on it
                if (value is DateTimeOffset)
                    return value;
                
                // Strings are parsed with the current culture. Types that have no DateTime
                // conversion throw and fail the table.
                return Convert.ToDateTime(value);
            }
            else if (targetType == "decimal" || targetType == "numeric" || 
                     targetType == "money" || targetType == "smallmoney")
            {
                if (value is decimal dec)
                    return dec;
                
                // Example: a double 12.5 becomes 12.5m, and a string is parsed with the current
                // culture.
                return Convert.ToDecimal(value);
            }
            else if (targetType == "int" || targetType == "bigint" || 
                     targetType == "smallint" || targetType == "tinyint")
            {
                if (value is int intVal)
                    return intVal;
                if (value is long longVal)
                    return longVal;
                
                // Values other than Int32 and Int64 come back as Int64. For example, a short 7
                // gives 7L and the string "42" gives 42L, while the string "4.5" throws and fails
                // the table.
                return Convert.ToInt64(value);
            }
            
            // For strings and other types, return as-is
            return value;
        }
        catch (Exception ex)
        {
            // A value that cannot be converted fails the table instead of going in as null or a default
            throw new InvalidCastException($"Cannot convert value '{value}' to {targetCol.DataType}", ex);
        }
    }

    /// <summary>
    /// Called only for nulls bound for known non-nullable columns. Checks run in order, and the int
    /// check is a substring test, so any name containing "int" gives 0. Decimal, numeric, money,
    /// float and real give 0.0m, and every name containing datetime, or exactly date, gives the
    /// current UTC time. Character types give an empty string, and anything else gives DBNull.
    /// </summary>
    private static object GetDefaultValueForType(string dataType)
    {
        var type = dataType.ToLowerInvariant();
        
        if (type == "bit")
            return false;
        if (type.Contains("int") || type == "bigint" || type == "smallint" || type == "tinyint")
            return 0;
        if (type.Contains("decimal") || type == "numeric" || type == "money" || 
            type == "smallmoney" || type == "float" || type == "real")
            return 0.0m;
        if (type.Contains("datetime") || type == "date")
            return DateTime.UtcNow;
        if (type.Contains("varchar") || type.Contains("char") || type.Contains("text"))
            return "";
        
        return DBNull.Value;
    }

    /// <summary>
    /// Column facts about the target table, filled from INFORMATION_SCHEMA by
    /// GetTargetTableSchemaAsync. Lookups against these names ignore case.
    /// </summary>
    private class TargetColumnInfo
    {
        public string ColumnName { get; set; } = "";
        public string DataType { get; set; } = "";
        /// <summary>
        /// True only when IS_NULLABLE read "YES". InsertBatchAsync uses a false value to decide
        /// whether a null gets a type default.
        /// </summary>
        public bool IsNullable { get; set; }
        public bool IsPrimaryKey { get; set; }
        /// <summary>
        /// Any mapped column with this set turns on the SET IDENTITY_INSERT handling in
        /// MigrateTableAsync, for SQL Server targets.
        /// </summary>
        public bool IsIdentity { get; set; }
    }

    /// <summary>
    /// The provider class is chosen from DatabaseType. An unsupported type throws before any
    /// connection object exists.
    /// </summary>
    private async Task<DbConnection> CreateConnectionAsync(DatabaseConnection connection)
    {
        DbConnection conn = connection.DatabaseType switch
        {
            DatabaseType.SqlServer => new Microsoft.Data.SqlClient.SqlConnection(BuildConnectionString(connection)),
            DatabaseType.MySql => new MySqlConnector.MySqlConnection(BuildConnectionString(connection)),
            DatabaseType.PostgreSql => new Npgsql.NpgsqlConnection(BuildConnectionString(connection)),
            DatabaseType.SQLite => new Microsoft.Data.Sqlite.SqliteConnection(BuildConnectionString(connection)),
            _ => throw new NotSupportedException($"Database type {connection.DatabaseType} not supported")
        };

        // The connection is returned already open, and the caller owns it and has to dispose it;
        // one that fails to open is disposed here.
        try
        {
            await conn.OpenAsync();
        }
        catch
        {
            await conn.DisposeAsync();
            throw;
        }
        return conn;
    }

    /// <summary>
    /// Example: a Port of 0 uses connection.DefaultPort, and any other value is used as set. SQL
    /// Server puts the port after a comma in Server, and chooses between integrated security and
    /// user and password. SQLite uses only Database as its data source and ignores server, port and
    /// credentials.
    /// </summary>
    private static string BuildConnectionString(DatabaseConnection connection)
    {
        // A port left empty (0) is the type's default, as the connection services read it.
        var port = connection.Port == 0 ? connection.DefaultPort : connection.Port;
        return connection.DatabaseType switch
        {
            DatabaseType.SqlServer => connection.UseIntegratedSecurity
                ? $"Server={connection.Server},{port};Database={connection.Database};Integrated Security=true"
                : $"Server={connection.Server},{port};Database={connection.Database};User Id={connection.Username};Password={connection.Password}",
            DatabaseType.MySql => $"Server={connection.Server};Port={port};Database={connection.Database};User={connection.Username};Password={connection.Password}",
            DatabaseType.PostgreSql => $"Host={connection.Server};Port={port};Database={connection.Database};Username={connection.Username};Password={connection.Password}",
            DatabaseType.SQLite => $"Data Source={connection.Database}",
            _ => throw new NotSupportedException()
        };
    }
}
