/*
 * Lists four database engines; SqlServer is the default zero value.
 */
namespace CyroDex.Core.Enums;

public enum DatabaseType
{
    SqlServer,
    MySql,
    PostgreSql,
    SQLite
}
