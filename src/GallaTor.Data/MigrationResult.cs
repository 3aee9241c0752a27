/*
 * Outcomes of a migration: success, up to date, error, impossible, or restart.
 */
namespace GallaTor.Data;

public enum MigrationResult
{
    MigrationSuccess,
    AllUpToDate,
    MigrationError,
    MigrationImpossible,
    MigrationNeedRestart
}
