namespace CyroDex.Core.Models.Migration;

/// <summary>
/// The outcome of migrating one table.
/// </summary>
public class TableMigrationResult
{
    public string TableName { get; set; } = string.Empty;
    public bool Success { get; set; }
    public long RowsMigrated { get; set; }
    public List<string> Errors { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
    public TimeSpan Duration { get; set; }
}
