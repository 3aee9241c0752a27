using GallaTor.Data.Example;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace GallaTor.Data.Tests;

public class MigrationTests
{
    [Fact]
    public async Task MigrateAsync_TakesANewDatabaseFromVersion1To3_ThenFindsItUpToDate()
    {
        string databaseFile = Path.Combine(Directory.CreateTempSubdirectory("gallator-").FullName, "main.db");
        using ILoggerFactory loggerFactory = LoggerFactory.Create(_ => { });
        using ServiceProvider services = new ServiceCollection().AddExampleServices(loggerFactory, "GallaTor.Data.Example.dll").BuildServiceProvider();
        var dbStore = services.GetRequiredService<IDbStore>();
        dbStore.RegisterDB<SqliteDBWorker, ExampleDBChecker>(ExampleDatabases.Main, new SqliteConnectionString(new SqliteDbSettings(databaseFile)));

        Assert.Equal(MigrationResult.MigrationSuccess, await new ExampleDBMigrator(services).MigrateAsync());

        Assert.Equal(new VersionDb(3), dbStore.DatabaseVersion(ExampleDatabases.Main));
        using (var db = dbStore.NewWorker<SqliteDBWorker>(ExampleDatabases.Main))
        {
            Assert.Equal(["ada.lovelace@example.org", "alan.turing@example.org"], db.Query<string>("SELECT Email FROM Customer ORDER BY Id"));
        }
        Assert.Equal(MigrationResult.AllUpToDate, await new ExampleDBMigrator(services).MigrateAsync());
    }
}
