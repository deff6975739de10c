/*
 * Defines the migration steps. A plan is built from the source, target and table mappings, then
 * turned into a script, executed, validated or rolled back.
 */
using CyroDex.Core.Models;
using CyroDex.Core.Models.Migration;
using CyroDex.Core.Models.Mapping;
using System.Collections.Generic;

namespace CyroDex.Core.Interfaces;

public interface IMigrationService
{
    Task<MigrationPlan> CreateMigrationPlanAsync(
        DatabaseConnection source, 
        DatabaseConnection target, 
        List<TableMapping> mappings);
    
    Task<string> GenerateMigrationScriptAsync(MigrationPlan plan);
    
    /// <summary>
    /// Progress can be reported through the optional IProgress, and the run can be cancelled. The
    /// final MigrationProgress is returned.
    /// </summary>
    Task<MigrationProgress> ExecuteMigrationAsync(
        MigrationPlan plan,
        DatabaseConnection source,
        DatabaseConnection target,
        IProgress<MigrationProgress>? progress = null,
        CancellationToken cancellationToken = default);
    
    Task<bool> ValidateMigrationAsync(
        MigrationPlan plan,
        DatabaseConnection source,
        DatabaseConnection target);
    
    /// <summary>
    /// Rollback takes only the plan and the target connection.
    /// </summary>
    Task RollbackMigrationAsync(MigrationPlan plan, DatabaseConnection target);
}
