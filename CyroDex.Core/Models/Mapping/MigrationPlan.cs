/*
 * Links a source and a target connection to a list of table mappings and the issues found, and
 * tracks status and timing. The count and approval properties are recomputed from TableMappings on
 * every read.
 */
using CyroDex.Core.Enums;

namespace CyroDex.Core.Models.Mapping;

/// <summary>
/// Represents a migration plan between source and target databases.
/// </summary>
public class MigrationPlan
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid SourceConnectionId { get; set; }
    public Guid TargetConnectionId { get; set; }
    public List<TableMapping> TableMappings { get; set; } = new();
    public List<MigrationIssue> Issues { get; set; } = new();
    public MigrationStatus Status { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? StartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    
    public int TotalTables => TableMappings.Count;
    public int ApprovedTables => TableMappings.Count(m => m.IsApproved);
    public int PendingTables => TableMappings.Count(m => !m.IsApproved);
    /// <summary>
    /// True when there are no mappings at all, because All over an empty list succeeds.
    /// </summary>
    public bool IsFullyApproved => TableMappings.All(m => m.IsApproved);
}
