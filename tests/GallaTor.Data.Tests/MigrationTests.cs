/*
 * Tests migrations end to end on SQLite databases from TestEnvironment: the example migrator and
 * upgrader taking Main from version 1 to 3, and neighbour databases whose updaters wait for
 * another database's version. They also cover rollback when an update fails or asks for a restart,
 * module checks, updater discovery and the migration store, and the checker's version and server
 * tests. Each test builds its own environment and registers the databases it needs.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;

using GallaTor.Data.Example;
using GallaTor.Data.Startup;
using GallaTor.Hosting;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

using static GallaTor.Data.Tests.FailingDatabases;
using static GallaTor.Data.Tests.NeighbourDatabases;

namespace GallaTor.Data.Tests;

public class MigrationTests
{
    private static readonly DBId Main = ExampleDatabases.Main;

    [Fact]
    public async Task MigrateAsync_TakesANewDatabaseFromVersion1To3_ThenFindsItUpToDate()
    {
        using var env = new TestEnvironment();
        env.Register<SqliteDBWorker, ExampleDBChecker>(Main);

        // Main starts at version 1; the example updaters take it to 3 in one MigrateAsync call.
        Assert.Equal(MigrationResult.MigrationSuccess, await new ExampleDBMigrator(env.Services).MigrateAsync());

        Assert.Equal(new VersionDb(3), env.DbStore.DatabaseVersion(Main));
        using (var db = env.DbStore.NewWorker<SqliteDBWorker>(Main))
        {
            // Rows inserted by the migrations, read in Id order.
            Assert.Equal(["ada.lovelace@example.org", "alan.turing@example.org"], db.Query<string>("SELECT Email FROM Customer ORDER BY Id"));
        }
        // A second run finds nothing to do.
        Assert.Equal(MigrationResult.AllUpToDate, await new ExampleDBMigrator(env.Services).MigrateAsync());
    }

    [Fact]
    public async Task MigrateAsync_WaitsForTheNeighbourVersionAnUpdaterRequires_AndGivesUpOnOneNeverReached()
    {
        using var env = new TestEnvironment(NeighbourDatabases.Updaters);
        env.Register<SqliteDBWorker, A.Checker>(A.Id);
        env.Register<SqliteDBWorker, B.Checker>(B.Id);
        env.Register<SqliteDBWorker, C.Checker>(C.Id);
        // A's updater requires B>=2, so with B at 1 in the dictionary the update cannot run yet.
        using (var upgrader = new ExampleDBUpgrader(A.Id, env.Services, new VersionDbDictionary { [B.Id] = 1 }))
        {
            Assert.False(upgrader.CanRunUpdate);
            Assert.Equal("Mise à jour à effectuer une fois les prérequis atteints.", upgrader.Action);
            // UpdateDictionary re-evaluates the requirements against the new neighbour versions.
            upgrader.UpdateDictionary(new VersionDbDictionary { [B.Id] = 2 });
            Assert.True(upgrader.CanRunUpdate);
            Assert.Equal("B>=2", upgrader.LibelleNeighborDbRequirements);
            // Empty when every requirement is met.
            Assert.Equal(string.Empty, upgrader.LibelleNotValidNeighborDbRequirements);
        }

        // A passe avant B dans la file : elle attend que B soit en version 2.
        Assert.Equal(MigrationResult.MigrationSuccess, await env.MigrateAsync(A.Id, B.Id));
        using (var a = env.DbStore.NewWorker<SqliteDBWorker>(A.Id))
        {
            // SeenB holds the B version that A read during its update.
            Assert.Equal(2, a.ExecuteScalar<int>("SELECT Version FROM SeenB"));
        }

        // C requires B>=5, which B never reaches, so the migration gives up with
        // MigrationImpossible and C stays at 1.
        Assert.Equal(MigrationResult.MigrationImpossible, await env.MigrateAsync(C.Id, B.Id));
        Assert.Equal(new VersionDb(1), env.DbStore.DatabaseVersion(C.Id));
        using (var upgrader = new ExampleDBUpgrader(C.Id, env.Services, new VersionDbDictionary { [B.Id] = 2, [A.Id] = 1 }))
        {
            // Requirements are joined with ' | '; the second text keeps only the unmet ones, here
            // B>=5 since B is 2, while A>=1 holds with A at 1.
            Assert.Equal("B>=5 | A>=1", upgrader.LibelleNeighborDbRequirements);
            Assert.Equal("B>=5", upgrader.LibelleNotValidNeighborDbRequirements);
        }
    }

    [Fact]
    public async Task MigrateAsync_LeavesTheDatabaseUnchangedWhenAnUpdateFailsOrAsksForARestart()
    {
        using var env = new TestEnvironment(FailingDatabases.Updaters);
        env.Register<SqliteDBWorker, SqlError.Checker>(SqlError.Id);
        env.Register<SqliteDBWorker, RefusedBeforeCommit.Checker>(RefusedBeforeCommit.Id);
        env.Register<SqliteDBWorker, NeedRestart.Checker>(NeedRestart.Id);
        // Each failing database gets its own checker; the migrations below run one database at a
        // time.
        env.Register<SqliteDBWorker, AfterCommit.Checker>(AfterCommit.Id);

        Assert.Equal(MigrationResult.MigrationError, await env.MigrateAsync(SqlError.Id));
        AssertUnchanged(env, SqlError.Id);
        Assert.Equal(MigrationResult.MigrationError, await env.MigrateAsync(RefusedBeforeCommit.Id));
        AssertUnchanged(env, RefusedBeforeCommit.Id);
        Assert.Equal(MigrationResult.MigrationNeedRestart, await env.MigrateAsync(NeedRestart.Id));
        AssertUnchanged(env, NeedRestart.Id);

        // The after-commit hook read version 2 through DBStore, so the commit was visible from
        // another connection.
        Assert.Equal(MigrationResult.MigrationSuccess, await env.MigrateAsync(AfterCommit.Id));
        Assert.Equal(new VersionDb(2), AfterCommit.VersionSeenAfterCommit);
    }

    /// <summary>
    /// Version still 1 and no Created table: the CREATE TABLE queued first was rolled back or never
    /// ran.
    /// </summary>
    private static void AssertUnchanged(TestEnvironment env, DBId dbUid)
    {
        using var db = env.DbStore.NewWorker<SqliteDBWorker>(dbUid);
        Assert.Equal(new VersionDb(1), db.DatabaseVersion);
        Assert.Equal(0, db.ExecuteScalar<int>("SELECT count(*) FROM sqlite_master WHERE name = 'Created'"));
    }

    [Fact]
    public async Task Upgrader_TellsWhetherAnUpdateIsNeededAndPossible_BeforeAndAfterIt()
    {
        using var env = new TestEnvironment();
        env.Register<SqliteDBWorker, ExampleDBChecker>(Main);
        // No neighbour versions are given; CanRunUpdate is still true for Main.
        var dic = new VersionDbDictionary();
        using var upgrader = new ExampleDBUpgrader(Main, env.Services, dic);

        // Database at 1, library at 3, the highest target of the example updaters.
        Assert.True(upgrader.NeedUpdate);
        Assert.True(upgrader.CanRunUpdate);
        Assert.Equal("Mise à jour à effectuer.", upgrader.Action);
        Assert.Equal("1", upgrader.LibelleCurrentDatabaseVersion);
        Assert.Equal("3", upgrader.LibelleCurrentLibraryVersion);

        // Each UpdateDatabaseAsync applies one step: 1 to 2 here, 2 to 3 next.
        Assert.Equal(DatabaseUpgradeResult.UpgradeSuccess, await upgrader.UpdateDatabaseAsync());
        // RefreshVersion re-reads the version between steps, so the text shows 2 after the first
        // step.
        upgrader.RefreshVersion(dic);
        Assert.Equal("2", upgrader.LibelleCurrentDatabaseVersion);
        Assert.Equal(DatabaseUpgradeResult.UpgradeSuccess, await upgrader.UpdateDatabaseAsync());
        upgrader.RefreshVersion(dic);

        Assert.False(upgrader.NeedUpdate);
        Assert.False(upgrader.CanRunUpdate);
        Assert.Equal("La base est à jour.", upgrader.Action);
        // At 3 a further call changes nothing and returns NoUpgradeNeeded.
        Assert.Equal(DatabaseUpgradeResult.NoUpgradeNeeded, await upgrader.UpdateDatabaseAsync());
    }

    [Fact]
    public void CheckModules_CountsThePassingAndTheFailingChecksByModuleType()
    {
        using var env = new TestEnvironment();
        // Prepares the Item table the checks write to, then releases the worker.
        env.MainWithItems<SqliteDBWorker>().Dispose();
        using var withoutCheck = new ExampleDBUpgrader(Main, env.Services, []);
        using var upgrader = new ModuleCheckingUpgrader(env.Services);

        // ExampleDBUpgrader reports no module-check support, so CheckModules is false.
        Assert.False(withoutCheck.CheckModules());
        // Trace: vItem inserts a row (ok); pItem's WHERE 0 = 1 updates nothing (error); fItem
        // inserts (ok); fItem2 updates the two rows now present (ok). CheckModules is true while
        // the error text still counts the procedure.
        Assert.True(upgrader.CheckModules());
        Assert.Equal("0 procédure(s), 1 vue(s), 2 fonction(s)", upgrader.ModuleCheckOkText);
        Assert.Equal("1 procédure(s), 0 vue(s), 0 fonction(s)", upgrader.ModuleCheckErrorText);

        using var failingFill = new ModuleCheckingUpgrader(env.Services, failAfterFirstCheck: true);
        // A throw while filling the checks makes CheckModules return false instead of propagating.
        Assert.False(failingFill.CheckModules());
    }

    private sealed class ModuleCheckingUpgrader(IServiceProvider serviceProvider, bool failAfterFirstCheck = false) : ExampleDBUpgrader(Main, serviceProvider, [])
    {
        /// <summary>
        /// Turns module checks on, unlike ExampleDBUpgrader.
        /// </summary>
        public override bool InternalSupportsModuleCheck() => true;

        // Un contrôle réussit quand sa commande modifie au moins une ligne.
        protected override void FillSqlCheckCommands()
        {
            SqlCheckCommands.Enqueue(new SqlCheckCommand(SqlModuleType.View, "vItem", "INSERT INTO Item (Name) VALUES ('view')"));
            if (failAfterFirstCheck)
            {
                // Thrown after the first check is queued, to test a fill that fails midway.
                throw new InvalidOperationException("liste des contrôles illisible");
            }
            SqlCheckCommands.Enqueue(new SqlCheckCommand(SqlModuleType.Procedure, "pItem", "UPDATE Item SET Name = Name WHERE 0 = 1"));
            SqlCheckCommands.Enqueue(new SqlCheckCommand(SqlModuleType.Function, "fItem", "INSERT INTO Item (Name) VALUES ('function')"));
            SqlCheckCommands.Enqueue(new SqlCheckCommand(SqlModuleType.Function, "fItem2", "UPDATE Item SET Name = Name"));
        }
    }

    [Fact]
    public void RegisterDBMigration_RegistersTheUpdatersOfTheAssembliesItsFilterMatches()
    {
        using ILoggerFactory loggerFactory = LoggerFactory.Create(_ => { });
        // The filter matches the example assembly by file name, so its updaters are found.
        using var found = new ServiceCollection().RegisterDBMigration(loggerFactory, "GallaTor.Data.Example.dll").BuildServiceProvider();
        using var none = new ServiceCollection().RegisterDBMigration(loggerFactory, "NoSuchAssembly*.dll").BuildServiceProvider();

        var migrationStore = found.GetRequiredService<IDbMigrationStore>();
        // Main's required version is 3, the highest its updaters reach; A has no updater here,
        // giving VersionDb.None.
        Assert.Equal(new VersionDb(3), migrationStore.GetRequiredVersion(Main));
        Assert.Equal(VersionDb.None, migrationStore.GetRequiredVersion(A.Id));
        // The updater for version 2 of Main is the one that goes to 3.
        Assert.IsType<Migrate0002To0003>(migrationStore.GetUpdater(found, Main, 2));
        // With no matching assembly, no migration store is registered at all.
        Assert.Null(none.GetService<IDbMigrationStore>());
    }

    [Fact]
    public void DBMigrationStore_RefusesAnUnknownDatabaseOrVersion_AndAnUpdaterWithoutAMigrationName()
    {
        var migrationStore = new DBMigrationStore();
        // Only Main's 1-to-2 updater is registered, so A is unknown and Main at version 2 has no
        // updater.
        migrationStore.RegisterUpdater(typeof(Migrate0001To0002));
        IServiceProvider services = DIHelper.GetEmptyServiceProvider();

        var unknownDatabase = Assert.Throws<InvalidOperationException>(() => migrationStore.GetUpdater(services, A.Id, 1));
        Assert.StartsWith("'DBMigrationStore.GetUpdater' wasn't called for db:", unknownDatabase.Message);
        var unknownVersion = Assert.Throws<InvalidOperationException>(() => migrationStore.GetUpdater(services, Main, 2));
        Assert.StartsWith("'DBMigrationStore.GetUpdater' called for non existing updater for database", unknownVersion.Message);

        // Registering instantiates the type; its constructor throws because the class name carries
        // no migration, and reflection wraps that in TargetInvocationException.
        var badName = Assert.Throws<TargetInvocationException>(() => migrationStore.RegisterUpdater(typeof(UpdaterWithoutMigrationName)));
        Assert.Equal("BaseDapperUpdater.ctor: Class name must be set", Assert.IsType<InvalidOperationException>(badName.InnerException).Message);
    }

    /// <summary>
    /// Its name is not in the Migrate0001To0002 form, which the base constructor needs.
    /// </summary>
    public sealed class UpdaterWithoutMigrationName(IServiceProvider serviceProvider) : SqliteUpdater(Main, serviceProvider)
    {
        protected override Task FillSqlCommandsAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    }

    [Fact]
    public async Task CheckDatabase_IsTrueOnlyWhenTheDatabaseHasTheLibraryVersion()
    {
        using var env = new TestEnvironment();
        env.Register<SqliteDBWorker, ExampleDBChecker>(Main);

        using (var checker = env.DbStore.NewChecker(Main))
        {
            // Before migrating, the database is at 1 and the library at 3.
            Assert.False(checker.CheckDatabase());
        }
        await new ExampleDBMigrator(env.Services).MigrateAsync();
        using (var checker = env.DbStore.NewChecker(Main))
        {
            Assert.True(checker.CheckDatabase());
        }
    }

    [Fact]
    public async Task CheckDatabase_IsFalseWhenNothingAnswersAtTheServerAddress()
    {
        using var env = new TestEnvironment();
        // Port 0 lets the system pick a free port on the loopback address.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // The connection string is given that host and port besides the SQLite settings.
        env.DbStore.RegisterDB<SqliteDBWorker, ExampleDBChecker>(Main, new TestConnectionString(env.Settings(Main), IPAddress.Loopback.ToString(), port));
        await new ExampleDBMigrator(env.Services).MigrateAsync();

        using (var checker = env.DbStore.NewChecker(Main))
        {
            // The listener is started, so something answers at the port and the check passes.
            Assert.True(checker.CheckDatabase());
        }
        listener.Stop();
        using (var checker = env.DbStore.NewChecker(Main))
        {
            // After Stop nothing answers at the port, and the check fails even though the database
            // is at the right version.
            Assert.False(checker.CheckDatabase());
        }
    }
}
