using GallaTor.Monitoring;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace GallaTor.Data;

/// <summary>
/// Serves as the base class for database migration operations, providing a framework for managing and executing
/// migrations to update database schema or data between versions.
/// </summary>
/// <remarks>Derived classes provide the list of known databases and the queue of upgraders to run.</remarks>
public abstract class BaseDBMigrator {
    #region private fields
    private readonly IServiceProvider _serviceProvider;
    private ILogger? _logger;
    private IDbStore? _dbStore;
    #endregion

    #region constructors
    /// <summary>
    /// Initializes a new instance of the BaseDBMigrator class using the specified service provider.
    /// </summary>
    /// <param name="serviceProvider">The service provider used to resolve dependencies required by the migrator. Cannot be null.</param>
    /// <exception cref="System.ArgumentNullException">Thrown when serviceProvider is null.</exception>
    protected BaseDBMigrator(IServiceProvider serviceProvider) {
        ArgumentNullException.ThrowIfNull(serviceProvider);
        _serviceProvider = serviceProvider;
    }
    #endregion

    #region private properties

    /// <summary>
    /// Resolved on first use, so IDbStore is only required once AddDatabaseToDict is called.
    /// </summary>
    private IDbStore DBStore => _dbStore ??= _serviceProvider.GetRequiredService<IDbStore>();

    private ILogger Logger {
        get {
            if (_logger == null) {
                var loggerFactory = _serviceProvider.GetRequiredService<ILoggerFactory>();
                // The category is the derived type's name.
                _logger = loggerFactory.CreateLogger(GetType().Name);
            }
            return _logger;
        }
    }
    #endregion

    #region public methods
    /// <summary>
    /// Performs the migration of databases to the required versions.
    /// </summary>
    /// <param name="cancellationToken">A token to observe for cancellation requests.</param>
    /// <returns>A <see cref="MigrationResult"/> describing the overall outcome.</returns>
    public async Task<MigrationResult> MigrateAsync(CancellationToken cancellationToken = default) {
        return await MigrateAsync(null, cancellationToken);
    }

    /// <summary>
    /// Performs the migration of databases to the required versions, reporting progress to an optional <see cref="GallaTor.Monitoring.TickProgress"/>.
    /// </summary>
    /// <param name="progress">An optional <see cref="GallaTor.Monitoring.TickProgress"/> to receive progress signals.</param>
    /// <param name="cancellationToken">A token to observe for cancellation requests.</param>
    /// <returns>A <see cref="MigrationResult"/> describing the overall outcome.</returns>
    public async Task<MigrationResult> MigrateAsync(TickProgress? progress, CancellationToken cancellationToken = default) {
        Logger.LogInformation("Initialisation de la migration des bases de données.");

        // This first dictionary only seeds the queue. It is rebuilt for every entry dequeued.
        var dic = BuildDBVersionDictionary();
        var dbQueue = FillDBQueue(dic, _serviceProvider);
        if (Logger.IsEnabled(LogLevel.Information)) {
            Logger.LogInformation("Migration initialisée avec {Count} bases de données.", dbQueue.Count);
        }
        int nbLoopSameLastCount = 0;
        int lastCount = -1;
        // Stall guard, computed once from the starting queue size. With 3 databases maxLoop is 8,
        // so after the first pass the queue size may come back unchanged 8 times in a row, and the
        // 9th time returns MigrationImpossible.
        int maxLoop = dbQueue.Count + 5;
        int nbMigratedDb = 0;

        while (dbQueue.Count > 0) {
            progress?.Report();
            // The size only stays equal when the dequeued entry was put back, so an unchanged
            // count means no database left the queue on the last pass.
            if (lastCount == dbQueue.Count) {
                nbLoopSameLastCount++;
                if (nbLoopSameLastCount > maxLoop) {
                    Logger.LogError("La migration des bases de données ne peut pas aboutir.");
                    return MigrationResult.MigrationImpossible;
                }
            }
            else {
                nbLoopSameLastCount = 0;
            }

            lastCount = dbQueue.Count;

            var next = dbQueue.Dequeue();
            if (Logger.IsEnabled(LogLevel.Information)) {
                Logger.LogInformation("Evaluation de la migration pour la base de données {Id}", next.DatabaseUniqueID.Id);
            }
            // Rebuilt before every evaluation so neighbour requirements see versions changed by
            // migrations already run in this loop.
            dic = BuildDBVersionDictionary();
            // Must come before CanRunUpdate, which checks neighbour requirements against the
            // dictionary passed here.
            next.UpdateDictionary(dic);
            if (next.NeedUpdate) {
                if (next.CanRunUpdate) {
                    if (Logger.IsEnabled(LogLevel.Information)) {
                        Logger.LogInformation("Base de données {Id} : La migration va démarrer.", next.DatabaseUniqueID.Id);
                    }
                    var upgradeResult = await next.UpdateDatabaseAsync(progress, cancellationToken);
                    if (upgradeResult == DatabaseUpgradeResult.UpgradeSuccess) {
                        nbMigratedDb++;
                        // there is a possibility that the result of migrating this database led to a second migration.
                        dic = BuildDBVersionDictionary();
                        // The upgrader caches its own database version, so this re-read is what
                        // lets NeedUpdate see the post-migration version.
                        next.RefreshVersion(dic);
                        if (next.NeedUpdate) {
                            // Re-enqueuing a database for its next step counts as progress, so the
                            // stall counter restarts.
                            nbLoopSameLastCount = 0;
                            dbQueue.Enqueue(next);
                        }
                    }
                    else if (upgradeResult == DatabaseUpgradeResult.UpgradePartialSuccess) {
                        // Partial success: the migration is not complete yet.
                        // The caller should relaunch MigrateAsync.
                        if (Logger.IsEnabled(LogLevel.Information)) {
                            Logger.LogInformation("Base de données {Id} : La migration s'est partiellement terminée et doit être relancée.", next.DatabaseUniqueID.Id);
                        }
                        // Returns at once. Databases still queued are not evaluated in this call.
                        return MigrationResult.MigrationNeedRestart;
                    }
                    else {
                        Logger.LogError("Base de données {Id} : La migration s'est terminée en erreur.", next.DatabaseUniqueID.Id);
                        // There is nothing more to do
                        return MigrationResult.MigrationError;
                    }
                }
                else {
                    Logger.LogWarning("Base de données {Id} : La migration est à faire mais tous les prérequis ne sont pas atteints ({LibelleNotValidNeighborDbRequirements}).",
                        next.DatabaseUniqueID.Id, next.LibelleNotValidNeighborDbRequirements);
                    // Put back to wait for a neighbour database to reach the required version. The
                    // stall guard bounds how many passes this can take.
                    dbQueue.Enqueue(next);
                }
            }
            else {
                if (Logger.IsEnabled(LogLevel.Information)) {
                    Logger.LogInformation("Base de données {Id} : A jour (version = {LibelleCurrentDatabaseVersion}).", next.DatabaseUniqueID.Id, next.LibelleCurrentDatabaseVersion);
                }
            }
        }

        // Counts each successful step, so a database migrated in two steps counts twice.
        if (nbMigratedDb == 0) {
            if (Logger.IsEnabled(LogLevel.Information)) {
                Logger.LogInformation("Traitement terminé sans qu'aucune migration n'ait été nécessaire.");
            }
            return MigrationResult.AllUpToDate;
        }
        if (Logger.IsEnabled(LogLevel.Information)) {
            Logger.LogInformation("Migration des bases de données terminée avec succès. {NbMigratedDb} ont été effectuées lors de ce traitement.", nbMigratedDb);
        }
        return MigrationResult.MigrationSuccess;
    }
    #endregion

    #region protected

    /// <summary>
    /// Builds the queue of upgraders to apply, to migrate all known databases to the expected versions.
    /// </summary>
    /// <param name="dic">The version dictionary of all known databases.</param>
    /// <param name="serviceProvider">The service provider used to resolve dependencies required by the upgraders.</param>
    /// <returns>A queue of <see cref="IDapperDBUpgrader"/> to run.</returns>
    protected abstract Queue<IDapperDBUpgrader> FillDBQueue(VersionDbDictionary dic, IServiceProvider serviceProvider);

    /// <summary>
    /// Builds the database version dictionary for the application.
    /// </summary>
    /// <returns>A <see cref="VersionDbDictionary"/> containing the version information for all known databases.</returns>
    /// <remarks>This method should return an entry for each database known by the application.
    /// Subclasses should call <see cref="AddDatabaseToDict"/> to add the database information to the dictionary.</remarks>
    protected abstract VersionDbDictionary BuildDBVersionDictionary();

    /// <summary>
    /// Adds a database entry to the given <see cref="VersionDbDictionary"/>.
    /// </summary>
    /// <param name="dbUid">The unique identifier of the database to add.</param>
    /// <param name="dic">The version dictionary to add the entry to.</param>
    /// <remarks>The database version is read using the DBStore.<br/>
    /// Use this method in <see cref="BuildDBVersionDictionary"/> to simplify version dictionary building.</remarks>
    protected void AddDatabaseToDict(DBId dbUid, VersionDbDictionary dic) {
        // Reads the version from the store on every call, which is why rebuilding the dictionary
        // reflects finished migrations.
        dic.Add(dbUid, DBStore.DatabaseVersion(dbUid));
    }
    #endregion
}
