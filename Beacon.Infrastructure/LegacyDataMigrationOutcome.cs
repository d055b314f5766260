/*
 * Lists the four results a data migration attempt can report.
 */
namespace Beacon.Infrastructure;

public enum LegacyDataMigrationOutcome
{
    Migrated,
    NothingToDo,
    DestinationAlreadyInUse,
    Failed
}
