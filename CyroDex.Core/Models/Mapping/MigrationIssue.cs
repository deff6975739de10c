/*
 * Records one finding from schema analysis: its severity, category and description, an optional
 * suggested and chosen resolution, a resolved flag, and an optional affected table and column.
 */
using CyroDex.Core.Enums;

namespace CyroDex.Core.Models.Mapping;

/// <summary>
/// Represents an incompatibility or issue found during schema analysis.
/// </summary>
public class MigrationIssue
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public MigrationIssueSeverity Severity { get; set; }
    public string Category { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string? AiSuggestion { get; set; }
    public string? Resolution { get; set; }
    public bool IsResolved { get; set; }
    public string? AffectedTable { get; set; }
    public string? AffectedColumn { get; set; }
}
