/*
 * Keeps a registry of databases, each with a worker type, an optional checker type, a connection
 * string and optional options, and builds workers from it by reflection. The RegisterDB overloads
 * fill the registry and hand the connection's settings to the IDbSettingsStore; NewWorker and
 * NewSelectOnlyWorker then create workers that differ only in the CanUpdateDatabase flag and an
 * optional timeout. Availability is cached per database once a connection check succeeds, so later
 * workers skip the check.
 */
using GallaTor.Extensions;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace GallaTor.Data
{
    public sealed class DBStore : IDbStore
    {
        readonly ILogger<DBStore> _logger;

        readonly Dictionary<DBId, DbInfo> _dbDictionary;
        /// <summary>
        /// Databases whose connection check has succeeded once; entries are only added, never
        /// removed.
        /// </summary>
        readonly HashSet<DBId> _availableDatabases;
        /// <summary>
        /// Passed to every worker and checker constructor and used to resolve IDbSettingsStore.
        /// </summary>
        readonly IServiceProvider _serviceProvider;

        /// <summary>
        /// Registration data for one database; stays empty until a RegisterDB overload fills it.
        /// </summary>
        private sealed class DbInfo
        {
            public Type? DBWorkerType { get; set; }
            public Type? DBCheckerType { get; set; }
            public DbConnectionString? Cnx { get; set; }
            public DBWorkerOptions? Options { get; set; }
        }

        public DBStore(IServiceProvider serviceProvider, ILogger<DBStore> logger)
        {
            _logger = logger;
            _dbDictionary = new Dictionary<DBId, DbInfo>();
            _availableDatabases = new HashSet<DBId>();
            // Throws ArgumentNullException for a null provider; the logger is not checked.
            _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
        }


        public void RegisterDB<TWorker>(DBId dbUid, DbConnectionString cnx)
            where TWorker : DapperDBWorker
        {
            RegisterDB<TWorker>(dbUid, cnx, null);
        }
        public void RegisterDB<TWorker>(DBId dbUid, DbConnectionString cnx, DBWorkerOptions? options)
            where TWorker : DapperDBWorker
        {
            // Registering an id again overwrites its previous settings, and this overload also
            // clears any checker type set earlier.
            DbInfo info = CheckInfo(dbUid);
            info.DBWorkerType = typeof(TWorker);
            info.DBCheckerType = null;
            info.Cnx = cnx;
            info.Options = options;

            // Requires IDbSettingsStore in the provider, since GetRequiredService throws
            // otherwise.
            StoreDbSettings(dbUid, cnx.DbSettings);
        }

        public void RegisterDB<TWorker, TChecker>(DBId dbUid, DbConnectionString cnx)
            where TWorker : DapperDBWorker
            where TChecker : IDapperDBChecker
        {
            RegisterDB<TWorker, TChecker>(dbUid, cnx, null);
        }

        public void RegisterDB<TWorker, TChecker>(DBId dbUid, DbConnectionString cnx, DBWorkerOptions? options)
            where TWorker : DapperDBWorker
            where TChecker : IDapperDBChecker
        {
            DbInfo info = CheckInfo(dbUid);
            info.DBWorkerType = typeof(TWorker);
            info.DBCheckerType = typeof(TChecker);
            info.Cnx = cnx;
            info.Options = options;

            StoreDbSettings(dbUid, cnx.DbSettings);
        }

        public TWorker NewWorker<TWorker>(DBId dbUid)
            where TWorker : DapperDBWorker
        {
            // Worker with CanUpdateDatabase true and no timeout constructor argument.
            return (TWorker)InternalNewWorker(dbUid, _serviceProvider, null, true);
        }

        public TWorker NewWorker<TWorker>(DBId dbUid, int timeOut)
            where TWorker : DapperDBWorker
        {
            // The timeout reaches the worker as an extra int constructor argument.
            return (TWorker)InternalNewWorker(dbUid, _serviceProvider, timeOut, true);
        }

        /// <summary>
        /// Same construction as NewWorker but with CanUpdateDatabase false.
        /// </summary>
        public TWorker NewSelectOnlyWorker<TWorker>(DBId dbUid)
            where TWorker : DapperDBWorker
        {
            return (TWorker)InternalNewWorker(dbUid, _serviceProvider, null, false);
        }

        public TWorker NewSelectOnlyWorker<TWorker>(DBId dbUid, int timeOut)
            where TWorker : DapperDBWorker
        {
            return (TWorker)InternalNewWorker(dbUid, _serviceProvider, timeOut, false);
        }

        public IDapperDBChecker? NewChecker(DBId dbUid)
        {
            DbInfo info = GetInfo(dbUid);
            if (info.DBCheckerType == null)
            {
                return null;
            }

            // Returns null when the database was registered without a checker; the checker type
            // needs a public constructor taking an IServiceProvider.
            return (IDapperDBChecker)Activator.CreateInstance(info.DBCheckerType, _serviceProvider)!;
        }

        /// <summary>
        /// Builds a full worker, including a connection check if the database is not cached yet,
        /// only to read the name, then disposes it.
        /// </summary>
        public string DatabaseName(DBId dbUid)
        {
            using DapperDBWorker dbc = InternalNewWorker(dbUid, _serviceProvider, null, true);
            return dbc.DatabaseName;
        }

        public VersionDb DatabaseVersion(DBId dbUid)
        {
            using DapperDBWorker dbc = InternalNewWorker(dbUid, _serviceProvider, null, true);
            return dbc.DatabaseVersion;
        }

        public IDbConnectionString CnxString(DBId dbUid)
        {
            using DapperDBWorker dbc = InternalNewWorker(dbUid, _serviceProvider, null, true);
            return dbc.ConnectionString;
        }

        private DbInfo GetInfo(DBId dbUid)
        {
            // A null id gives ArgumentNullException; an id never registered gives
            // ArgumentException.
            ArgumentNullException.ThrowIfNull(dbUid, nameof(dbUid));
            if (!_dbDictionary.TryGetValue(dbUid, out DbInfo? info))
            {
                throw new ArgumentException(CB_Data.DBStore_GetInfo_DbNotRegistred.ToFormatInvariant(dbUid));
            }
            return info;
        }

        private DapperDBWorker InternalNewWorker(DBId dbUid, IServiceProvider serviceProvider, int? timeOut, bool canUpdateDatabase)
        {
            DbInfo info = GetInfo(dbUid);

            if (info.DBWorkerType == null)
            {
                throw new InvalidOperationException(CB_Data.DBStore_NewWorker_TypeNotRegistred.ToFormatInvariant(dbUid.ToLitteralString()));
            }

            object? instance;
            // Constructor arguments are the connection string and provider, plus the int timeout
            // when given, plus the options last when registered; the worker type needs a matching
            // public constructor or Activator throws MissingMethodException.
            if (timeOut != null)
            {
                if (info.Options == null)
                {
                    instance = Activator.CreateInstance(info.DBWorkerType, info.Cnx, serviceProvider, timeOut.Value);
                }
                else
                {
                    instance = Activator.CreateInstance(info.DBWorkerType, info.Cnx, serviceProvider, timeOut.Value, info.Options);
                }
            }
            else
            {
                if (info.Options == null)
                {
                    instance = Activator.CreateInstance(info.DBWorkerType, info.Cnx, serviceProvider);
                }
                else
                {
                    instance = Activator.CreateInstance(info.DBWorkerType, info.Cnx, serviceProvider, info.Options);
                }
            }

            DapperDBWorker dbWorker = (DapperDBWorker)(instance ?? throw new InvalidOperationException(CB_Data.DBStore_NewWorker_Failed_Initialization.ToFormatInvariant(dbUid.ToLitteralString())));
            // The flag and id are set after construction, so the worker's constructor cannot rely
            // on them.
            dbWorker.CanUpdateDatabase = canUpdateDatabase;
            dbWorker.DbUid = dbUid;

            if (_logger.IsEnabled(LogLevel.Trace)) _logger.LogTrace("DBStore - New DBWorker for '{Id}' instanciated [CanUpdateDatabase = {CanUpdateDatabase}].", dbUid.Id, canUpdateDatabase);

            // Cached databases return here without any connection check.
            dbWorker.IsAvailable = _availableDatabases.Contains(dbUid);

            if (dbWorker.IsAvailable)
            {
                if (_logger.IsEnabled(LogLevel.Trace)) _logger.LogTrace("DBStore - DBWorker for '{Id}' already marked as initialized.", dbUid.Id);
                return dbWorker;
            }

            if (_logger.IsEnabled(LogLevel.Trace)) _logger.LogTrace("DBStore - DBWorker for '{Id}' begin initialization.", dbUid.Id);

            // Blocks synchronously on the async check; when it returns false the database is not
            // cached and the worker is still returned, so the next worker checks again.
            bool dbIsAvailable = dbWorker.CheckConnectionAsync().GetAwaiter().GetResult();
            if (dbIsAvailable)
            {
                if (_logger.IsEnabled(LogLevel.Trace)) _logger.LogTrace("DBStore - Mark DBWorker for '{Id}' as initialized for DBStore.", dbUid.Id);
                _availableDatabases.Add(dbUid);
            }

            if (_logger.IsEnabled(LogLevel.Trace)) _logger.LogTrace("DBStore - DBWorker for '{Id}' initialization completed.", dbUid.Id);

            return dbWorker;
        }

        private void StoreDbSettings(DBId dbId, IDbSettings dbSettings)
        {
            var store = _serviceProvider.GetRequiredService<IDbSettingsStore>();
            store.StoreDbSettings(dbId, dbSettings);
        }

        /// <summary>
        /// Get-or-create: returns the existing entry so re-registration updates it in place.
        /// </summary>
        private DbInfo CheckInfo(DBId dbUid)
        {
            if (_dbDictionary.TryGetValue(dbUid, out DbInfo? info))
            {
                return info;
            }

            info = new DbInfo();
            _dbDictionary.Add(dbUid, info);
            return info;
        }
    }
}
