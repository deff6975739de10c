/*
 * Snapshot of a running migration: the table being copied, row counts for that table and overall,
 * the start time, finished table results and error messages. Elapsed and both percentages are
 * computed on each read.
 */
namespace CyroDex.Core.Models.Migration;

/// <summary>
/// Progress information during migration execution.
/// </summary>
public class MigrationProgress
{
    public Guid MigrationPlanId { get; set; }
    public string CurrentTable { get; set; } = string.Empty;
    public int CurrentTableIndex { get; set; }
    public int TotalTables { get; set; }
    public long CurrentTableRowsProcessed { get; set; }
    public long CurrentTableTotalRows { get; set; }
    public long TotalRowsProcessed { get; set; }
    public long TotalRows { get; set; }
    public DateTime StartTime { get; set; }
    /// <summary>
    /// Subtracts StartTime from the current UTC time, so StartTime has to be set in UTC.
    /// </summary>
    public TimeSpan Elapsed => DateTime.UtcNow - StartTime;
    
    /// <summary>
    /// Returns 0 when TotalRows is 0, which avoids dividing by zero; e.g. 250 of 1,000 rows gives
    /// 25.
    /// </summary>
    public double OverallPercentage => TotalRows > 0 
        ? (double)TotalRowsProcessed / TotalRows * 100 
        : 0;
    
    public double CurrentTablePercentage => CurrentTableTotalRows > 0 
        ? (double)CurrentTableRowsProcessed / CurrentTableTotalRows * 100 
        : 0;
    
    public string? CurrentOperation { get; set; }
    public List<TableMigrationResult> CompletedTables { get; set; } = new();
    public List<string> Errors { get; set; } = new();
}
