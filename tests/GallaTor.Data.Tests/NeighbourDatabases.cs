/*
 * Defines three neighbouring SQLite test databases, A, B and C, each with an id, a checker and an
 * updater from version 1 to 2, and lists the three updaters in Updaters so a test environment can
 * put them in its migration store. A's updater waits on B and records the B version it sees, so a
 * test can tell whether B was migrated before A. C's updater waits on both B and A, and its B
 * bound stays out of reach of these updaters.
 */
using GallaTor.Data.Example;

namespace GallaTor.Data.Tests;

/// <summary>
/// Trois bases voisines : la mise à niveau de A attend B &gt;= 2 ; celle de C attend B &gt;= 5, qu'aucune classe de migration n'atteint, et A &gt;= 1.
/// </summary>
public static class NeighbourDatabases
{
    /// <summary>
    /// When this array is passed to TestEnvironment, each type is registered in a new
    /// DBMigrationStore in this order.
    /// </summary>
    public static readonly Type[] Updaters = [typeof(A.Migrate0001To0002), typeof(B.Migrate0001To0002), typeof(C.Migrate0001To0002)];

    public static class A
    {
        public static readonly DBId Id = new("A");

        public sealed class Checker(IServiceProvider serviceProvider) : BaseDapperDBChecker<SqliteDBWorker>(serviceProvider, Id);

        public sealed class Migrate0001To0002 : SqliteUpdater
        {
            public Migrate0001To0002(IServiceProvider serviceProvider)
                : base(Id, serviceProvider)
            {
                AddNeighborDbRequirement(B.Id, 2);
            }

            // Garde la version de B vue au moment de la mise à niveau de A.
            protected override Task FillSqlCommandsAsync(CancellationToken cancellationToken = default)
            {
                // DatabaseVersion(B.Id) is read when the commands are filled and is placed in the
                // SQL as a literal. The one-row table therefore holds B's version at that moment,
                // for example 2 if B's updater has already run.
                Enqueue($"CREATE TABLE SeenB AS SELECT {DBStore.DatabaseVersion(B.Id)} AS Version");
                return Task.CompletedTask;
            }
        }
    }

    public static class B
    {
        public static readonly DBId Id = new("B");

        public sealed class Checker(IServiceProvider serviceProvider) : BaseDapperDBChecker<SqliteDBWorker>(serviceProvider, Id);

        public sealed class Migrate0001To0002(IServiceProvider serviceProvider) : SqliteUpdater(Id, serviceProvider)
        {
            /// <summary>
            /// B's upgrade queues no SQL command, so migrating B changes none of its tables.
            /// </summary>
            protected override Task FillSqlCommandsAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
        }
    }

    public static class C
    {
        public static readonly DBId Id = new("C");

        public sealed class Checker(IServiceProvider serviceProvider) : BaseDapperDBChecker<SqliteDBWorker>(serviceProvider, Id);

        public sealed class Migrate0001To0002 : SqliteUpdater
        {
            public Migrate0001To0002(IServiceProvider serviceProvider)
                : base(Id, serviceProvider)
            {
                // C has two requirements, and both must hold.
                AddNeighborDbRequirement(B.Id, 5);
                AddNeighborDbRequirement(A.Id, 1);
            }

            protected override Task FillSqlCommandsAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
        }
    }
}
