/*
 * Tells the migration base which databases to migrate. The version dictionary lists only the Main
 * database, and the upgrader queue holds a single upgrader for that database, which is given the
 * same dictionary.
 */
namespace GallaTor.Data.Example;

/// <summary>
/// Migre les bases de données de l'application.
/// </summary>
public class ExampleDBMigrator : BaseDBMigrator
{
    public ExampleDBMigrator(IServiceProvider serviceProvider)
        : base(serviceProvider)
    {
    }

    protected override Queue<IDapperDBUpgrader> FillDBQueue(VersionDbDictionary dic, IServiceProvider serviceProvider)
    {
        return new Queue<IDapperDBUpgrader>([new ExampleDBUpgrader(ExampleDatabases.Main, serviceProvider, dic)]);
    }

    protected override VersionDbDictionary BuildDBVersionDictionary()
    {
        var dic = new VersionDbDictionary();
        AddDatabaseToDict(ExampleDatabases.Main, dic);
        return dic;
    }
}
