/*
 * Describes an analyzed database as plain data. A schema holds tables, and each table holds
 * columns, an optional primary key, foreign keys, indexes and a row count. The database-level
 * totals are summed across Tables on every read, so they follow any later edits to the lists.
 */
namespace CyroDex.Core.Models.Schema;

/// <summary>
/// Schema information for a database.
/// </summary>
public class DatabaseSchema
{
    public Guid ConnectionId { get; set; }
    public string DatabaseName { get; set; } = string.Empty;
    public List<TableSchema> Tables { get; set; } = new();
    public DateTime AnalyzedAt { get; set; } = DateTime.UtcNow;
    
    /// <summary>
    /// Sums the per-table values; e.g. tables with 10 and 5 columns give a TotalColumnCount of 15,
    /// and each foreign key entry counts as one relationship.
    /// </summary>
    public long TotalRowCount => Tables.Sum(t => t.RowCount);
    public int TotalTableCount => Tables.Count;
    public int TotalColumnCount => Tables.Sum(t => t.Columns.Count);
    public int TotalRelationshipCount => Tables.Sum(t => t.ForeignKeys.Count);
}

/// <summary>
/// Schema information for a database table.
/// </summary>
public class TableSchema
{
    /// <summary>
    /// Defaults to dbo; an empty value makes FullName fall back to the bare table name.
    /// </summary>
    public string SchemaName { get; set; } = "dbo";
    public string TableName { get; set; } = string.Empty;
    /// <summary>
    /// e.g. schema sales and table Orders give sales.Orders, while a null or empty schema gives
    /// just Orders.
    /// </summary>
    public string FullName => string.IsNullOrEmpty(SchemaName) ? TableName : $"{SchemaName}.{TableName}";
    public List<ColumnSchema> Columns { get; set; } = new();
    public PrimaryKeySchema? PrimaryKey { get; set; }
    public List<ForeignKeySchema> ForeignKeys { get; set; } = new();
    public List<IndexSchema> Indexes { get; set; } = new();
    public long RowCount { get; set; }
    public string? Description { get; set; }
}

/// <summary>
/// Schema information for a table column.
/// </summary>
public class ColumnSchema
{
    public string ColumnName { get; set; } = string.Empty;
    public string DataType { get; set; } = string.Empty;
    public int? MaxLength { get; set; }
    public int? Precision { get; set; }
    public int? Scale { get; set; }
    public bool IsNullable { get; set; }
    /// <summary>
    /// This column-level flag is separate from PrimaryKey, and the summarizer ranks and marks
    /// columns by this flag alone.
    /// </summary>
    public bool IsPrimaryKey { get; set; }
    public bool IsIdentity { get; set; }
    public string? DefaultValue { get; set; }
}

public class PrimaryKeySchema
{
    public string ConstraintName { get; set; } = string.Empty;
    public List<string> Columns { get; set; } = new();
}

public class ForeignKeySchema
{
    public string ConstraintName { get; set; } = string.Empty;
    public string ColumnName { get; set; } = string.Empty;
    public string ReferencedTable { get; set; } = string.Empty;
    public string ReferencedColumn { get; set; } = string.Empty;
    public string? OnDelete { get; set; }
    public string? OnUpdate { get; set; }
}

public class IndexSchema
{
    public string IndexName { get; set; } = string.Empty;
    public bool IsUnique { get; set; }
    public bool IsClustered { get; set; }
    public List<string> Columns { get; set; } = new();
}
