/*
 * Test databases whose single 1-to-2 migration ends a different way in each: a failing SQL
 * command, a restart request, a refused commit, or a commit followed by a version read. Every
 * updater first enqueues CREATE TABLE Created, so a test can tell from sqlite_master whether the
 * database was left unchanged.
 */
using GallaTor.Data.Example;

namespace GallaTor.Data.Tests;

/// <summary>
/// Une base par issue d'une mise à niveau : chacune crée la table Created, puis ...
/// </summary>
public static class FailingDatabases
{
    /// <summary>
    /// The four updater types, handed to TestEnvironment by the migration tests; each is named
    /// Migrate0001To0002, which sets its versions, and sits under its own database class.
    /// </summary>
    public static readonly Type[] Updaters = [typeof(SqlError.Migrate0001To0002), typeof(NeedRestart.Migrate0001To0002), typeof(RefusedBeforeCommit.Migrate0001To0002), typeof(AfterCommit.Migrate0001To0002)];

    /// <summary>
    /// Shared base: it enqueues the Created table, whose absence after a run shows the database was
    /// left unchanged.
    /// </summary>
    public abstract class CreatingUpdater(DBId dbUid, IServiceProvider serviceProvider) : SqliteUpdater(dbUid, serviceProvider)
    {
        protected override Task FillSqlCommandsAsync(CancellationToken cancellationToken = default)
        {
            Enqueue("CREATE TABLE Created (Id INTEGER)");
            return Task.CompletedTask;
        }
    }

    /// <summary>... échoue sur une commande SQL.</summary>
    public static class SqlError
    {
        public static readonly DBId Id = new("SqlError");

        public sealed class Checker(IServiceProvider serviceProvider) : BaseDapperDBChecker<SqliteDBWorker>(serviceProvider, Id);

        public sealed class Migrate0001To0002(IServiceProvider serviceProvider) : CreatingUpdater(Id, serviceProvider)
        {
            protected override async Task FillSqlCommandsAsync(CancellationToken cancellationToken = default)
            {
                // The base enqueues Created first, so the failing insert comes after a change that
                // must be undone.
                await base.FillSqlCommandsAsync(cancellationToken);
                // MissingTable is never created, so this command fails and the migration ends in
                // MigrationError.
                Enqueue("INSERT INTO MissingTable VALUES (1)");
            }
        }
    }

    /// <summary>... demande, avant de commencer, que la migration soit relancée.</summary>
    public static class NeedRestart
    {
        public static readonly DBId Id = new("NeedRestart");

        public sealed class Checker(IServiceProvider serviceProvider) : BaseDapperDBChecker<SqliteDBWorker>(serviceProvider, Id);

        public sealed class Migrate0001To0002(IServiceProvider serviceProvider) : CreatingUpdater(Id, serviceProvider)
        {
            protected override Task<DatabasePreUpgradeResult> ExecuteCodeBeforeUpdateAsync(CancellationToken cancellationToken = default)
            {
                // The restart request comes before the update; the migration reports
                // MigrationNeedRestart and Created never appears.
                return Task.FromResult(DatabasePreUpgradeResult.PreUpgradeNeedRestart);
            }
        }
    }

    /// <summary>... refuse le commit.</summary>
    public static class RefusedBeforeCommit
    {
        public static readonly DBId Id = new("RefusedBeforeCommit");

        public sealed class Checker(IServiceProvider serviceProvider) : BaseDapperDBChecker<SqliteDBWorker>(serviceProvider, Id);

        public sealed class Migrate0001To0002(IServiceProvider serviceProvider) : CreatingUpdater(Id, serviceProvider)
        {
            /// <summary>
            /// Returning false refuses the commit after the commands ran; the migration reports
            /// MigrationError and Created is not kept.
            /// </summary>
            protected override bool ExecuteCodeBeforeCommit(DapperDBWorker db) => false;
        }
    }

    /// <summary>... lit, après le commit, la version depuis une autre connexion.</summary>
    public static class AfterCommit
    {
        public static readonly DBId Id = new("AfterCommit");

        /// <summary>
        /// Static, so the test can read what the updater saw after the migration returns.
        /// </summary>
        public static VersionDb? VersionSeenAfterCommit { get; private set; }

        public sealed class Checker(IServiceProvider serviceProvider) : BaseDapperDBChecker<SqliteDBWorker>(serviceProvider, Id);

        public sealed class Migrate0001To0002(IServiceProvider serviceProvider) : CreatingUpdater(Id, serviceProvider)
        {
            protected override bool ExecuteCodeAfterCommit()
            {
                // Read through DBStore rather than the updater's own connection; the test expects
                // 2, so the new version is visible once committed.
                VersionSeenAfterCommit = DBStore.DatabaseVersion(Id);
                return true;
            }
        }
    }
}
