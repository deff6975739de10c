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
    /// These totals are recalculated on every read by walking all the tables.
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
    public string SchemaName { get; set; } = "dbo";
    public string TableName { get; set; } = string.Empty;
    /// <summary>
    /// An empty or null SchemaName gives the bare table name without a leading dot.
    /// </summary>
    public string FullName => string.IsNullOrEmpty(SchemaName) ? TableName : $"{SchemaName}.{TableName}";
    public List<ColumnSchema> Columns { get; set; } = new();
    public PrimaryKeySchema? PrimaryKey { get; set; }
    public List<ForeignKeySchema> ForeignKeys { get; set; } = new();
    public List<IndexSchema> Indexes { get; set; } = new();
    public long RowCount { get; set; }
    public string? Description { get; set; }
}
