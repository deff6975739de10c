using CyroDex.Core.Enums;

namespace CyroDex.Core.Models.Mapping;

/// <summary>
/// Represents a mapping between a source table and target table.
/// </summary>
public class TableMapping
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string SourceTable { get; set; } = string.Empty;
    public string TargetTable { get; set; } = string.Empty;
    public List<ColumnMapping> ColumnMappings { get; set; } = new();
    public MappingConfidence Confidence { get; set; }
    public string? AiReasoning { get; set; }
    public bool IsApproved { get; set; }
    /// <summary>
    /// ExecutionOrder is not checked for being unique.
    /// </summary>
    public int ExecutionOrder { get; set; }
}
