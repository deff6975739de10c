/*
 * Stages a migration can be in; NotStarted is the default zero value.
 */
namespace CyroDex.Core.Enums;

public enum MigrationStatus
{
    NotStarted,
    Analyzing,
    AwaitingInput,
    Planning,
    ReadyToMigrate,
    Migrating,
    Validating,
    Completed,
    Failed,
    RolledBack
}
