using GallaTor.Monitoring;

namespace GallaTor.Data;

/// <summary>
/// Per-database upgrader exposing versions, display texts, module checks and upgrade entry points.
/// </summary>
public interface IDapperDBUpgrader
{
    string Action { get; }
    bool CanRunUpdate { get; }
    VersionDb CurrentDatabaseVersion { get; }
    VersionDb CurrentLibraryVersion { get; }
    DBId DatabaseUniqueID { get; }
    string Libelle { get; }
    string LibelleCurrentDatabaseVersion { get; }
    string LibelleCurrentLibraryVersion { get; }
    string LibelleNeighborDbRequirements { get; }
    string LibelleNotValidNeighborDbRequirements { get; }
    string ModuleCheckErrorText { get; }
    string ModuleCheckOkText { get; }
    /// <summary>
    /// NeedUpdate and CanRunUpdate are separate flags, so an update can be needed yet not runnable.
    /// </summary>
    bool NeedUpdate { get; }
    bool SupportsModuleCheck { get; }

    bool CheckModules();
    /// <summary>
    /// Both overloads return a DatabaseUpgradeResult, and partial success is a distinct value from
    /// success.
    /// </summary>
    Task<DatabaseUpgradeResult> UpdateDatabaseAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Same as the overload above, but reports progress through TickProgress.
    /// </summary>
    Task<DatabaseUpgradeResult> UpdateDatabaseAsync(TickProgress progress, CancellationToken cancellationToken = default);
    void UpdateDictionary(VersionDbDictionary dbDic);
    /// <summary>
    /// Unlike UpdateDictionary, this returns a bool that callers can test.
    /// </summary>
    bool RefreshVersion(VersionDbDictionary dbDic);
}

/// <summary>
/// Interface for version-aware database and workers management
/// </summary>
public interface IDbStore
{
    /// <summary>
    /// Every lookup in this store takes a DBId.
    /// </summary>
    IDbConnectionString CnxString(DBId dbUid);

    string DatabaseName(DBId dbUid);

    VersionDb DatabaseVersion(DBId dbUid);

    /// <summary>
    /// Create a version-aware DB Worker
    /// </summary>
    TWorker NewWorker<TWorker>(DBId dbUid)
        where TWorker : DapperDBWorker;

    /// <summary>
    /// Create a version-aware DB Worker with timeout
    /// </summary>
    TWorker NewWorker<TWorker>(DBId dbUid, int timeOut)
        where TWorker : DapperDBWorker;

    /// <summary>
    /// Create a version-aware DB Worker with restrictions to select only
    /// </summary>
    TWorker NewSelectOnlyWorker<TWorker>(DBId dbUid)
        where TWorker : DapperDBWorker;

    /// <summary>
    /// Create a version-aware DB Worker with restrictions to select only and with timeout
    /// </summary>
    TWorker NewSelectOnlyWorker<TWorker>(DBId dbUid, int timeOut)
        where TWorker : DapperDBWorker;

    /// <summary>
    /// Create a version-aware DB Worker to check the database structure
    /// </summary>
    IDapperDBChecker NewChecker(DBId dbUid);

    /// <summary>
    /// Registers a worker type and connection under dbUid; other overloads add options or a checker
    /// type.
    /// </summary>
    void RegisterDB<TWorker>(
        DBId dbUid,
        DbConnectionString cnx)
        where TWorker : DapperDBWorker;

    void RegisterDB<TWorker>(
        DBId dbUid,
        DbConnectionString cnx,
        DBWorkerOptions options)
        where TWorker : DapperDBWorker;

    /// <summary>
    /// The checker type is constrained to IDapperDBChecker.
    /// </summary>
    void RegisterDB<TWorker, TChecker>(
        DBId dbUid,
        DbConnectionString cnx)
        where TWorker : DapperDBWorker
        where TChecker : IDapperDBChecker;

    void RegisterDB<TWorker, TChecker>(
        DBId dbUid,
        DbConnectionString cnx,
        DBWorkerOptions options)
        where TWorker : DapperDBWorker
        where TChecker : IDapperDBChecker;
}
