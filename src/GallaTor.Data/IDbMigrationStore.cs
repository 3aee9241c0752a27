namespace GallaTor.Data;

/// <summary>
/// Interface for version-aware database migrations
/// </summary>
public interface IDbMigrationStore
{
    void RegisterUpdater(Type updater);
    VersionDb GetRequiredVersion(DBId dbUid);
    /// <summary>
    /// Picks an updater for a database starting from a given version.
    /// </summary>
    BaseDapperUpdater GetUpdater(IServiceProvider serviceProvider, DBId dbUid, VersionDb fromVersion);
}
