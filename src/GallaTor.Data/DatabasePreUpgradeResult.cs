/*
 * Outcomes of a database pre-upgrade step: success, restart needed, or error.
 */
namespace GallaTor.Data;

public enum DatabasePreUpgradeResult
{
    PreUpgradeSuccess,
    PreUpgradeNeedRestart,
    PreUpgradeError
}
