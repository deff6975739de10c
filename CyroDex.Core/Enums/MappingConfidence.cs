/*
 * Grades how sure a mapping is; High is the zero value.
 */
namespace CyroDex.Core.Enums;

public enum MappingConfidence
{
    High,
    Medium,
    Low,
    Manual
}
