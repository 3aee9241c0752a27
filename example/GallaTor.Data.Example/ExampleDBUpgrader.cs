using System.Reflection;

namespace GallaTor.Data.Example;

/// <summary>
/// Met à niveau une base SQLite avec ses classes de migration.
/// </summary>
public class ExampleDBUpgrader : BaseDapperDBUpgrader<SqliteDBWorker, SqliteUpdater, BaseQueryBulkCopyParams>
{
    public ExampleDBUpgrader(DBId dbUid, IServiceProvider serviceProvider, VersionDbDictionary dbDic)
        : base(dbUid, serviceProvider, 60, dbDic)
    {
    }

    public override Assembly DefineRunningAssembly() => typeof(ExampleDBUpgrader).Assembly;

    public override bool InternalSupportsModuleCheck() => false;

    protected override void FillSqlCheckCommands()
    {
    }
}
