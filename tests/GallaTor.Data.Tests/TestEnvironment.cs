using GallaTor.Data.Example;

using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace GallaTor.Data.Tests;

/// <summary>
/// Des bases SQLite dans un dossier temporaire, avec les services câblés par le programme d'exemple.
/// Les classes de migration sont celles de l'exemple, ou celles données, dans un DBMigrationStore remis aux services.
/// </summary>
internal sealed class TestEnvironment : IDisposable
{
    /// <summary>
    /// Each environment gets its own temporary folder, so tests never share database files.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("gallator-").FullName;
    private readonly ILoggerFactory _loggerFactory = LoggerFactory.Create(_ => { });

    public TestEnvironment(params Type[] updaters)
    {
        var services = new ServiceCollection().AddExampleServices(_loggerFactory, "GallaTor.Data.Example.dll");
        // With no updater types, the migration store set up by the example services stays in use.
        if (updaters.Length > 0)
        {
            var migrationStore = new DBMigrationStore();
            foreach (Type updater in updaters)
            {
                migrationStore.RegisterUpdater(updater);
            }
            // Added after the example services; for a single resolve, the last registration wins.
            services.AddSingleton<IDbMigrationStore>(migrationStore);
        }
        Services = services.BuildServiceProvider();
        DbStore = Services.GetRequiredService<IDbStore>();
    }

    public ServiceProvider Services { get; }

    public IDbStore DbStore { get; }

    public SqliteDbSettings Settings(DBId dbUid) => new(Path.Combine(_folder, dbUid.Id + ".db"));

    public void Register<TWorker, TChecker>(DBId dbUid)
        where TWorker : DapperDBWorker
        where TChecker : IDapperDBChecker
    {
        DbStore.RegisterDB<TWorker, TChecker>(dbUid, new SqliteConnectionString(Settings(dbUid)));
    }

    /// <summary>
    /// Enregistre la base principale de l'exemple, avec le DBWorker donné, et retourne un DBWorker de cette base avec une table Item.
    /// </summary>
    public TWorker MainWithItems<TWorker>()
        where TWorker : DapperDBWorker
    {
        Register<TWorker, ExampleDBChecker>(ExampleDatabases.Main);
        var db = DbStore.NewWorker<TWorker>(ExampleDatabases.Main);
        db.Execute("CREATE TABLE Item (Id INTEGER PRIMARY KEY, Name TEXT)");
        return db;
    }

    public Task<MigrationResult> MigrateAsync(params DBId[] databases) => new TestDBMigrator(Services, databases).MigrateAsync();

    public void Dispose()
    {
        Services.Dispose();
        _loggerFactory.Dispose();
        // Pooled SQLite connections keep the files open, so the pools are cleared before the
        // folder is deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, recursive: true);
    }
}
