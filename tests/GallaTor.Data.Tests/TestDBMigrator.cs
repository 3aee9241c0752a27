/*
 * Limits a migration to the given databases. The version dictionary holds only those ids, and one
 * ExampleDBUpgrader per id is queued in array order, all of them sharing that dictionary.
 */
using GallaTor.Data.Example;

namespace GallaTor.Data.Tests;

/// <summary>
/// Migre les bases données, dans l'ordre donné, avec l'upgrader de l'exemple.
/// </summary>
internal sealed class TestDBMigrator(IServiceProvider serviceProvider, DBId[] databases) : BaseDBMigrator(serviceProvider)
{
    protected override Queue<IDapperDBUpgrader> FillDBQueue(VersionDbDictionary dic, IServiceProvider serviceProvider)
    {
        return new Queue<IDapperDBUpgrader>(databases.Select(dbUid => new ExampleDBUpgrader(dbUid, serviceProvider, dic)));
    }

    protected override VersionDbDictionary BuildDBVersionDictionary()
    {
        var dic = new VersionDbDictionary();
        foreach (DBId dbUid in databases)
        {
            AddDatabaseToDict(dbUid, dic);
        }
        return dic;
    }
}
