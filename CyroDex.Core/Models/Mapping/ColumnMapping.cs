/*
 * Pairs one source column with one target column, with an optional transform and an optional
 * default value. A new mapping starts unapproved and untransformed.
 */
using CyroDex.Core.Enums;

namespace CyroDex.Core.Models.Mapping;

public class ColumnMapping
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string SourceColumn { get; set; } = string.Empty;
    public string TargetColumn { get; set; } = string.Empty;
    public string? TransformExpression { get; set; }
    public string? DefaultValue { get; set; }
    /// <summary>
    /// Has no initializer, so it starts as High, the enum's first member.
    /// </summary>
    public MappingConfidence Confidence { get; set; }
    public string? AiReasoning { get; set; }
    public bool IsApproved { get; set; } = false;
    public bool RequiresTransformation { get; set; } = false;
}
