/*
 * Severity levels for migration issues, from Info up to Critical.
 */
namespace CyroDex.Core.Models.Mapping;

public enum MigrationIssueSeverity
{
    Info,
    Warning,
    Error,
    Critical
}
