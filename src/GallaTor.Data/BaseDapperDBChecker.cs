/*
 * Checks that a database server answers and that the database's schema version equals the version
 * the migration store expects for this database identifier. Every service is resolved lazily from
 * the service provider and cached: the migration store gives the expected version, the database
 * store creates a worker of type TWorker, and the logger factory gives a logger. CheckDatabase
 * pings the server first, then tests the connection and compares versions, and stops at the first
 * failing step. The cached worker is disposed together with the checker.
 */
using System;
using GallaTor.Common;
using GallaTor.Core;
using GallaTor.Extensions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace GallaTor.Data;

/// <summary>
/// Classe de base capable de valider l'état d'une base de données.
/// </summary>
/// <typeparam name="TWorker">Le type de la base de données.</typeparam>
/// <remarks>
/// Injection de dépendance: <see cref="IDbMigrationStore"/> est requis pour récupérer les informations de l'assembly contenant les objets de Migration des Databases.
/// </remarks>
public abstract class BaseDapperDBChecker<TWorker> : DisposableObject, IDapperDBChecker
    where TWorker : DapperDBWorker
{
    #region fields

    private readonly IServiceProvider _serviceProvider;
    private bool _disposedValue;
    private ILogger? _logger;
    private TWorker? _dbWorker;
    private VersionDb? _currentLibraryVersion;

    #endregion

    /// <summary>
    /// Initialise une nouvelle instance de la classe <see cref="BaseDapperDBChecker{TWorker}"/>.
    /// </summary>
    /// <param name="serviceProvider">Le fournisseur de services (DI).</param>
    /// <param name="dbUid">Identifiant unique d'une base de données.</param>
    protected BaseDapperDBChecker(IServiceProvider serviceProvider, DBId dbUid)
    {
        ArgumentNullException.ThrowIfNull(serviceProvider);
        _serviceProvider = serviceProvider;
        DatabaseUniqueID = dbUid;
    }

    /// <inheritdoc/>
    public DBId DatabaseUniqueID { get; init; }

    /// <inheritdoc/>
    public VersionDb CurrentLibraryVersion
    {
        get
        {
            // The expected version is read from the store once and cached, so later changes in the
            // store are not seen by this instance.
            if (_currentLibraryVersion is null)
            {
                var migrationStore = _serviceProvider.GetRequiredService<IDbMigrationStore>();
                // Lecture de la version à partir du magasin des migrations.
                _currentLibraryVersion = migrationStore.GetRequiredVersion(DatabaseUniqueID);
            }
            return _currentLibraryVersion;
        }
    }

    /// <inheritdoc/>
    public VersionDb CurrentDatabaseVersion => DB!.DatabaseVersion;

    /// <inheritdoc/>
    public DapperDBWorker DB
    {
        get
        {
            if (_dbWorker is null)
            {
                var dbStore = _serviceProvider.GetRequiredService<IDbStore>();
                // When the store returns no worker, the getter throws instead of returning null,
                // and the message includes the database identifier. Nothing is cached in that
                // case, so the next access retries the creation.
                _dbWorker = dbStore.NewWorker<TWorker>(DatabaseUniqueID)
                    ?? throw new InvalidOperationException(CB_Data.BaseDapperDBChecker_NewWorker_Failed.ToFormatInvariant(DatabaseUniqueID.ToLitteralString()));
            }
            return _dbWorker!;
        }
    }

    /// <summary>
    /// Un service de journalisation d'événéments.
    /// </summary>
    private ILogger Logger
    {
        get
        {
            if (_logger is null)
            {
                var loggerFactory = _serviceProvider.GetRequiredService<ILoggerFactory>();
                // The logger category is the runtime type's short name, so each derived checker
                // logs under its own class name.
                _logger = loggerFactory.CreateLogger(GetType().Name);
            }
            return _logger;
        }
    }

    /// <inheritdoc/>
    public bool CheckDatabase()
    {
        // The first access to DB creates the worker. An exception thrown by that creation leaves
        // CheckDatabase as an exception rather than as a false result.
        if (DB is not null)
        {
            if (InternalCheckDatabaseServer(DB.DBServerName, DB.DBServerPort))
            {
                if (InternalCheckDatabase())
                {
                    return true;
                }
            }
        }
        return false;
    }

    protected override void Dispose(bool disposing)
    {
        // The flag makes a second Dispose call skip the worker. The base class's Dispose is still
        // called every time.
        if (!_disposedValue)
        {
            if (disposing)
            {
                // The worker is disposed only on an explicit Dispose. It is not disposed when
                // Dispose runs from a finalizer.
                _dbWorker?.Dispose();
            }

            _disposedValue = true;
        }
        base.Dispose(disposing);
    }

    private bool InternalCheckDatabase()
    {
        if (DB is null) return false;
        // The asynchronous connection check is awaited synchronously, so the calling thread blocks
        // until it finishes.
        if (!DB.CheckConnectionAsync().GetAwaiter().GetResult())
        {
            Logger.LogError("La connexion à la base de données <{DatabaseName}> a échouée.", DB.DatabaseName);
        }
        else
        {
            if (Logger.IsEnabled(LogLevel.Information)) Logger.LogInformation("Démarrage des tests de la base de données <{DatabaseName}>", DB.DatabaseName);

            var currentVersion = DB.DatabaseVersion;
            // VersionDb.None marks a version that could not be read. It is logged as the text
            // "ERROR" instead of a version number.
            var dbVersion = currentVersion == VersionDb.None ? "ERROR" : currentVersion.ToString()!;

            if (Logger.IsEnabled(LogLevel.Information))
            {
                Logger.LogInformation("Version courante stockée dans l'assembly : {CurrentLibraryVersion}", CurrentLibraryVersion);
                Logger.LogInformation("Recherche de la version de la base de données <{DatabaseName}> : {DbVersion}", DB.DatabaseName, dbVersion);
            }

            // Only an exact match returns true. For example, with an expected version of 5, a
            // database at 6 logs the "newer" warning and a database at 4 logs the "older" warning,
            // and both then reach the final error and return false.
            if (currentVersion == VersionDb.None)
            {
                Logger.LogWarning("La version de la base de données <{DatabaseName}> n'a pa pu être chargée correctement.", DB.DatabaseName);
            }
            else if (currentVersion > CurrentLibraryVersion)
            {
                Logger.LogWarning("La version de la base de données <{DatabaseName}> (vers. {DbVersion}) est plus récente que celle des composants d'accès aux données de ce programme (vers. {CurrentLibraryVersion}).", DB.DatabaseName, dbVersion, CurrentLibraryVersion);
            }
            else if (currentVersion < CurrentLibraryVersion)
            {
                Logger.LogWarning("La version de la base de données <{DatabaseName}> (vers. {DbVersion}) est plus ancienne que celle des composants d'accès aux données de ce programme (vers. {CurrentLibraryVersion}).", DB.DatabaseName, dbVersion, CurrentLibraryVersion);
            }
            else
            {
                if (Logger.IsEnabled(LogLevel.Information)) Logger.LogInformation("Tests de la base de données <{DatabaseName}> : OK", DB.DatabaseName);
                return true;
            }
        }
        // This line is reached after a failed connection and after each version mismatch.
        Logger.LogError("Echec des tests et mise à niveau de la base de données <{DatabaseName}>.", DB.DatabaseName);
        return false;
    }

    private bool InternalCheckDatabaseServer(string dbServerName, int dbServerPort)
    {
        // An empty or null server name skips the ping, and the check counts as passed.
        if (string.IsNullOrEmpty(dbServerName)) return true;
        // A port of 0 leaves the port out of the address: for example "srv" with 1433 gives
        // "srv:1433", while "srv" with 0 gives "srv".
        var dbServer = dbServerPort == 0 ? dbServerName : $"{dbServerName}:{dbServerPort}";
        if (!Reseau.PingTest(dbServer))
        {
            Logger.LogError("Le serveur de base de données <{DbServer}> ne répond pas.", dbServer);
            return false;
        }
        return true;
    }
}
