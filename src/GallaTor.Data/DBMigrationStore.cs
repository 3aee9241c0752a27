/*
 * Indexes database updater types by database and by the version each one migrates from, so a
 * migration can fetch the updater for the current version and learn the target version.
 * RegisterUpdater briefly instantiates each type to read its DatabaseUid, OldVersion and
 * NewVersion, then keeps only the Type; GetUpdater later builds a fresh instance with the caller's
 * service provider.
 */
using GallaTor.Extensions;

namespace GallaTor.Data
{
    public sealed class DBMigrationStore : IDbMigrationStore
    {
        /// <summary>
        /// Per-database record of the highest target version and of the updater types keyed by
        /// their starting version.
        /// </summary>
        readonly Dictionary<DBId, DbVersionInfo> _dbVersionDictionary;
        readonly IServiceProvider _emptyServiceProvider;

        private sealed class DbVersionInfo
        {
            public DbVersionInfo(VersionDb requiredVersion)
            {
                RequiredVersion = requiredVersion;
                Updaters = [];
            }

            public VersionDb RequiredVersion { get; set; }
            public Dictionary<VersionDb, Type> Updaters { get; set; }
        }

        public DBMigrationStore()
        {
            _dbVersionDictionary = [];
            _emptyServiceProvider = Hosting.DIHelper.GetEmptyServiceProvider();
        }
        public void RegisterUpdater(Type updater)
        {
            // The probe instance is built with the provider from GetEmptyServiceProvider and
            // disposed at the end of the block, so the updater type must be constructible with
            // that provider.
            using (BaseDapperUpdater instance = (BaseDapperUpdater)updater.CreateInstance(_emptyServiceProvider))
            {
                if (!_dbVersionDictionary.TryGetValue(instance.DatabaseUid, out DbVersionInfo? dbVersionInfo))
                {
                    dbVersionInfo = new DbVersionInfo(instance.NewVersion);
                    _dbVersionDictionary.Add(instance.DatabaseUid, dbVersionInfo);
                }
                // Dictionary.Add throws ArgumentException if two updaters for the same database
                // start at the same version.
                dbVersionInfo.Updaters.Add(instance.OldVersion, updater);
                // Keeps the maximum NewVersion: registering 1 to 2 and 2 to 3, in either order,
                // leaves RequiredVersion at 3.
                if (dbVersionInfo.RequiredVersion < instance.NewVersion)
                {
                    dbVersionInfo.RequiredVersion = instance.NewVersion;
                }
            }
        }

        public VersionDb GetRequiredVersion(DBId dbUid)
        {
            if (!_dbVersionDictionary.TryGetValue(dbUid, out DbVersionInfo? dbVersionInfo))
            {
                return VersionDb.None;
            }

            return dbVersionInfo.RequiredVersion;
        }

        /// <summary>
        /// Throws InvalidOperationException when the database or an updater starting at fromVersion
        /// is unknown; with updaters 1 to 2 and 2 to 3, fromVersion 2 returns a new instance of the
        /// 2 to 3 type.
        /// </summary>
        public BaseDapperUpdater GetUpdater(IServiceProvider serviceProvider, DBId dbUid, VersionDb fromVersion)
        {
            _dbVersionDictionary.TryGetValue(dbUid, out DbVersionInfo? dbVersionInfo);
            if (dbVersionInfo == null)
            {
                throw new InvalidOperationException(CB_Data.DBMigrationStore_GetUpdater_DatabaseNotFound.ToFormatInvariant(dbUid));
            }

            dbVersionInfo.Updaters.TryGetValue(fromVersion, out Type? updaterType);
            if (updaterType != null)
            {
                return (BaseDapperUpdater)updaterType.CreateInstance(serviceProvider);
            }

            throw new InvalidOperationException(CB_Data.DBMigrationStore_GetUpdater_UpdaterNotFound.ToFormatInvariant(dbUid, fromVersion.ToString()));
        }

    }
}
