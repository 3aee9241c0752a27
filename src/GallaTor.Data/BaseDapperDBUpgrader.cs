/*
 * Manages the upgrade of one database identified by a DBId. It compares the version read through a
 * worker created on demand with the library version reported by a checker from IDbStore, and
 * decides whether an upgrade is needed and whether it can run. MajDbAsync first requires an
 * updater from IDbMigrationStore for the current database version and satisfied neighbour
 * requirements from the shared VersionDbDictionary. RunUpdateAsync then runs the updater's
 * pre-update code and builds its SQL command queue, which runs inside one transaction. Separately,
 * CheckModules runs the SQL check commands supplied by the derived class and counts passing and
 * failing modules by type.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using GallaTor.Core;
using GallaTor.Extensions;
using GallaTor.Monitoring;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace GallaTor.Data
{
    /// <summary>
    /// TWorker is the worker type created through IDbStore.NewWorker. TBulkCopyParams is passed as
    /// the type argument of ExecuteCommandsInTransactionAsync when an upgrade runs.
    /// </summary>
    public abstract class BaseDapperDBUpgrader<TWorker, TUpdater, TBulkCopyParams> :
        DisposableObject,
        IDapperDBUpgrader
        where TWorker : DapperDBWorker where TUpdater : BaseDapperUpdater where TBulkCopyParams : BaseQueryBulkCopyParams
    {
        /// <summary>
        /// Timeout handed to ExecuteCommandsInTransactionAsync for the upgrade transaction.
        /// </summary>
        private readonly int _defaultTimeOut;
        private readonly IDbMigrationStore _dbMigrationStore;
        private readonly IServiceProvider _serviceProvider;
        /// <summary>
        /// Versions of neighbour databases keyed by DBId, used to evaluate an updater's neighbour
        /// requirements. UpdateDictionary and RefreshVersion replace it.
        /// </summary>
        private VersionDbDictionary _dbDic;
        /// <summary>
        /// Cached database version. VersionDb.None means not loaded yet, so
        /// LoadCurrentDatabaseVersion reads again from the worker on each access while it stays
        /// None.
        /// </summary>
        private VersionDb _dbVersion;
        /// <summary>
        /// Null until SqlCheckCommands is first read. It is also reset to null inside
        /// PrepareSqlCheckCommandsQueue when filling throws.
        /// </summary>
        private SqlCheckCommandsQueue? _sqlCheckCommands;
        private bool _disposedValue;
        private ILogger? _logger;
        /// <summary>
        /// Created on first access of DB and disposed in Dispose(true).
        /// </summary>
        private TWorker? _dbWorker;
        /// <summary>
        /// Read once from a short-lived checker, then kept for the lifetime of this object.
        /// </summary>
        private VersionDb? _currentLibraryVersion;

        /// <summary>
        /// Tests are ordered. A pending update is reported first, with or without met
        /// prerequisites, before the unknown, equal and newer-database cases are checked.
        /// </summary>
        public string Action
        {
            get
            {
                if (NeedUpdate)
                {
                    return CanRunUpdate ?
                           "Mise à jour à effectuer." :
                           "Mise à jour à effectuer une fois les prérequis atteints.";
                }

                if (CurrentDatabaseVersion == VersionDb.None)
                {
                    return "Impossible de déterminer la version actuelle.";
                }

                if (CurrentDatabaseVersion == CurrentLibraryVersion)
                {
                    return "La base est à jour.";
                }

                return CurrentDatabaseVersion > CurrentLibraryVersion ?
                           "La base est plus récente que la version de la DLL !" :
                           "??";
            }
        }

        /// <summary>
        /// True only when an update is needed, an updater exists for the current database version,
        /// and every neighbour requirement whose database appears in _dbDic accepts that database's
        /// version. For example, a requirement on a database absent from the dictionary is skipped
        /// and does not block. A requirement on a present database whose version fails
        /// EvaluateVersion returns false.
        /// </summary>
        public bool CanRunUpdate
        {
            get
            {
                if (!NeedUpdate)
                {
                    return false;
                }

                // The updater is fetched again on every read. It is not cached here.
                var updater = _dbMigrationStore.GetUpdater(ServiceProvider, DatabaseUniqueID, CurrentDatabaseVersion);
                if (updater is null)
                {
                    return false;
                }

                if (!updater.HasNeighborDbRequirements)
                {
                    return true;
                }

                // The null-forgiving operator relies on the HasNeighborDbRequirements check just
                // above.
                foreach (var req in updater.NeighborDbRequirements!.Values)
                {
                    if (_dbDic.ContainsKey(req.DatabaseUniqueID))
                    {
                        var versionDb = _dbDic[req.DatabaseUniqueID];
                        if (!req.EvaluateVersion(versionDb))
                        {
                            return false;
                        }
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Each read goes through LoadCurrentDatabaseVersion, so the first read creates the worker
        /// and queries the database.
        /// </summary>
        public VersionDb CurrentDatabaseVersion
        {
            get
            {
                LoadCurrentDatabaseVersion();

                return _dbVersion;
            }
        }

        /// <summary>
        /// The checker is created only for this read and disposed by the using declaration. Only
        /// its CurrentLibraryVersion is kept. A null checker from NewChecker raises
        /// InvalidOperationException.
        /// </summary>
        public VersionDb CurrentLibraryVersion
        {
            get
            {
                if (_currentLibraryVersion is null)
                {
                    var dbStore = _serviceProvider.GetRequiredService<IDbStore>();
                    using var dbChecker = dbStore.NewChecker(DatabaseUniqueID) ?? throw new InvalidOperationException(CB_Data.BaseDapperDBUpgrader_NewChecker_Failed.ToFormatInvariant(DatabaseUniqueID.ToLitteralString()));
                    _currentLibraryVersion = dbChecker.CurrentLibraryVersion;
                }

                return _currentLibraryVersion;
            }
        }

        public DBId DatabaseUniqueID
        {
            get;
            private set;
        }

        /// <summary>
        /// Reading this creates the worker if needed. A null database name gives an empty string.
        /// </summary>
        public virtual string Libelle => DB.DatabaseName ?? string.Empty;

        /// <summary>
        /// VersionDb.None, meaning the version could not be read, is shown as "ERR.".
        /// </summary>
        public string LibelleCurrentDatabaseVersion
        {
            get
            {
                if (CurrentDatabaseVersion != VersionDb.None)
                {
                    return CurrentDatabaseVersion.ToString();
                }

                return "ERR.";
            }
        }

        public string LibelleCurrentLibraryVersion => CurrentLibraryVersion.ToString();

        /// <summary>
        /// Lists every neighbour requirement, met or not, joined with " | ". For example, two
        /// requirements A and B give "A | B". It is empty when no update is needed, no updater
        /// exists, or the updater has no requirements.
        /// </summary>
        public string LibelleNeighborDbRequirements
        {
            get
            {
                if (!NeedUpdate)
                {
                    return string.Empty;
                }

                var updater = _dbMigrationStore.GetUpdater(ServiceProvider, DatabaseUniqueID, CurrentDatabaseVersion);
                if (updater is null)
                {
                    return string.Empty;
                }

                if (!updater.HasNeighborDbRequirements)
                {
                    return string.Empty;
                }

                var libelle = new System.Text.StringBuilder();

                foreach (var req in updater.NeighborDbRequirements!.Values)
                {
                    if (libelle.Length > 0)
                    {
                        _ = libelle.Append(" | ");
                    }

                    _ = libelle.Append(req.ToString());
                }

                return libelle.ToString();
            }
        }

        /// <summary>
        /// Same checks as CanRunUpdate, but collects the failing requirements instead of stopping
        /// at the first one. Requirements on databases missing from _dbDic are never listed.
        /// </summary>
        public string LibelleNotValidNeighborDbRequirements
        {
            get
            {
                if (!NeedUpdate)
                {
                    return string.Empty;
                }

                var updater = _dbMigrationStore.GetUpdater(ServiceProvider, DatabaseUniqueID, CurrentDatabaseVersion);
                if (updater == null)
                {
                    return string.Empty;
                }

                if (!updater.HasNeighborDbRequirements)
                {
                    return string.Empty;
                }

                var sb = new System.Text.StringBuilder();

                foreach (var req in updater.NeighborDbRequirements!.Values)
                {
                    if (_dbDic.ContainsKey(req.DatabaseUniqueID))
                    {
                        var versionDb = _dbDic[req.DatabaseUniqueID];
                        if (!req.EvaluateVersion(versionDb))
                        {
                            if (sb.Length > 0)
                            {
                                _ = sb.Append(" | ");
                            }

                            _ = sb.Append(req.ToString());
                        }
                    }
                }

                return sb.ToString();
            }
        }

        /// <summary>
        /// Both module texts hold the counts from the latest RunCheckModules. UpdateDatabaseAsync
        /// clears them when an upgrade actually starts.
        /// </summary>
        public string ModuleCheckErrorText
        {
            get;
            private set;
        }

        public string ModuleCheckOkText
        {
            get;
            private set;
        }

        /// <summary>
        /// An unreadable version (None) never counts as needing an update, even though None may
        /// compare lower than the library version.
        /// </summary>
        public bool NeedUpdate
        {
            get
            {
                // Attention si la version charger est < Versiondb.V0_0_0_1 => Il peut manquer de la structure
                return CurrentDatabaseVersion != VersionDb.None && CurrentDatabaseVersion < CurrentLibraryVersion;
            }
        }

        /// <summary>
        /// Decided by the derived class through InternalSupportsModuleCheck.
        /// </summary>
        public bool SupportsModuleCheck => InternalSupportsModuleCheck();
        protected IServiceProvider ServiceProvider => _serviceProvider;

        /// <summary>
        /// Created lazily through IDbStore. If NewWorker returns null, InvalidOperationException is
        /// thrown with the database id. Many properties read DB, so the first of them to run
        /// creates the worker.
        /// </summary>
        protected TWorker DB
        {
            get
            {
                if (_dbWorker is null)
                {
                    var dbStore = _serviceProvider.GetRequiredService<IDbStore>();

                    _dbWorker = dbStore.NewWorker<TWorker>(DatabaseUniqueID) ?? throw new InvalidOperationException(CB_Data.BaseDapperDBUpgrader_NewWorker_Failed.ToFormatInvariant(DatabaseUniqueID.ToLitteralString()));
                }

                return _dbWorker;
            }
        }

        /// <summary>
        /// The logger category is the runtime type name, so each derived upgrader logs under its
        /// own name.
        /// </summary>
        protected ILogger Logger
        {
            get
            {
                if (_logger is null)
                {
                    var loggerFactory = _serviceProvider.GetRequiredService<ILoggerFactory>();
                    _logger = loggerFactory.CreateLogger(GetType().Name);
                }

                return _logger;
            }
        }

        /// <summary>
        /// Only the migration store is resolved here, so a missing registration fails at
        /// construction. The worker, logger, versions and check commands are all deferred to first
        /// use.
        /// </summary>
        protected BaseDapperDBUpgrader(DBId dbUid, IServiceProvider serviceProvider, int defaultTimeOut, VersionDbDictionary dbDic)
        {
            ArgumentNullException.ThrowIfNull(dbUid);
            ArgumentNullException.ThrowIfNull(serviceProvider);
            ArgumentNullException.ThrowIfNull(dbDic);
            DatabaseUniqueID = dbUid;
            _serviceProvider = serviceProvider;
            _dbDic = dbDic;
            _dbMigrationStore = serviceProvider.GetRequiredService<IDbMigrationStore>();
            _dbVersion = VersionDb.None;
            _defaultTimeOut = defaultTimeOut;
            ModuleCheckOkText = string.Empty;
            ModuleCheckErrorText = string.Empty;
            _sqlCheckCommands = null;
        }

        /// <summary>
        /// Built on first access. After a failed fill, the final fallback in
        /// PrepareSqlCheckCommandsQueue leaves an empty queue. That queue is not rebuilt later, and
        /// module checks then report that no command is defined.
        /// </summary>
        protected SqlCheckCommandsQueue SqlCheckCommands
        {
            get
            {
                if (_sqlCheckCommands is null)
                {
                    PrepareSqlCheckCommandsQueue();
                }

                return _sqlCheckCommands!;
            }
        }

        public abstract Assembly DefineRunningAssembly();

        /// <summary>
        /// Returns false when the derived class does not support checks. Otherwise it returns
        /// RunCheckModules, which is false only when no command exists, so failing modules still
        /// yield true.
        /// </summary>
        public bool CheckModules()
        {
            return SupportsModuleCheck && RunCheckModules();
        }

        public abstract bool InternalSupportsModuleCheck();

        /// <summary>
        /// Later reads of CanRunUpdate and the requirement texts use the new dictionary.
        /// </summary>
        public void UpdateDictionary(VersionDbDictionary dbDic)
        {
            _dbDic = dbDic;
        }

        /// <summary>
        /// Rereads the database version unconditionally, bypassing the None-only cache, then swaps
        /// the dictionary. The library version is not refreshed. It always returns true.
        /// </summary>
        public bool RefreshVersion(VersionDbDictionary dbDic)
        {
            _dbVersion = DB.DatabaseVersion;
            UpdateDictionary(dbDic);

            return true;
        }

        public async Task<DatabaseUpgradeResult> UpdateDatabaseAsync(CancellationToken cancellationToken = default)
        {
            return await UpdateDatabaseAsync(null, cancellationToken);
        }

        /// <summary>
        /// Returns NoUpgradeNeeded without touching the module texts when no update is pending.
        /// Otherwise it clears those texts before delegating to MajDbAsync.
        /// </summary>
        public async Task<DatabaseUpgradeResult> UpdateDatabaseAsync(TickProgress? progress, CancellationToken cancellationToken = default)
        {
            if (!NeedUpdate)
            {
                return DatabaseUpgradeResult.NoUpgradeNeeded;
            }

            ModuleCheckOkText = string.Empty;
            ModuleCheckErrorText = string.Empty;

            return await MajDbAsync(progress, cancellationToken);
        }

        /// <summary>
        /// The worker is disposed only on the disposing path, and only once thanks to
        /// _disposedValue. The base Dispose is called on every call.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
                    _dbWorker?.Dispose();
                }

                _disposedValue = true;
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Called after _sqlCheckCommands has been set to an empty queue. An override that reads
        /// SqlCheckCommands therefore gets that queue back instead of starting another preparation.
        /// </summary>
        protected abstract void FillSqlCheckCommands();

        /// <summary>
        /// The worker is read only while the cache still holds None. Once a real version is stored,
        /// it stays until RefreshVersion.
        /// </summary>
        private void LoadCurrentDatabaseVersion()
        {
            if (_dbVersion == VersionDb.None & DB is not null)
            {
                _dbVersion = DB.DatabaseVersion;
            }
        }

        /// <summary>
        /// There are two logged refusal paths, both returning UpgradeError: no updater for the
        /// current version, and an updater blocked by neighbour requirements. CanRunUpdate fetches
        /// its own updater. The one fetched here is the one that RunUpdateAsync executes.
        /// </summary>
        private async Task<DatabaseUpgradeResult> MajDbAsync(TickProgress? progress, CancellationToken cancellationToken = default)
        {
            var libelleBase = DB.DatabaseName;
            var updater = _dbMigrationStore.GetUpdater(ServiceProvider, DatabaseUniqueID, CurrentDatabaseVersion);
            if (updater is null)
            {
                // aucun updater disponible pour cette version de DB, aucun update possible
                if (Logger.IsEnabled(LogLevel.Error))
                {
                    Logger.LogError("La mise à niveau de la base de données <{DatabaseName}> n'est pas possible car il n'existe aucune procédure de mise à jour à partir de la version {CurrentDatabaseVersion}.", libelleBase, CurrentDatabaseVersion);
                }

                return DatabaseUpgradeResult.UpgradeError;
            }

            if (!CanRunUpdate)
            {
                // on a un updater mais on ne pourra pas le lancer car les prérequis ne sont pas atteint (Autre base voisine)
                if (Logger.IsEnabled(LogLevel.Error))
                {
                    Logger.LogError("La mise à niveau de la base de données <{DatabaseName}> depuis la version {CurrentDatabaseVersion} n'est pas possible car des prérequis relatifs aux versions des bases de données voisines ne sont pas remplis.", libelleBase, CurrentDatabaseVersion);
                }

                return DatabaseUpgradeResult.UpgradeError;
            }

            return await RunUpdateAsync(updater, progress, cancellationToken);
        }

        /// <summary>
        /// MemberNotNull lets the compiler treat _sqlCheckCommands as non-null after this call. The
        /// final null-coalescing assignment guarantees it on every path.
        /// </summary>
        [MemberNotNull(nameof(_sqlCheckCommands))]
        private void PrepareSqlCheckCommandsQueue()
        {
            try
            {
                // The queue exists before FillSqlCheckCommands runs, so the override can add to
                // it.
                _sqlCheckCommands = [];
                FillSqlCheckCommands();
            }
            catch (Exception ex)
            {
                if (Logger.IsEnabled(LogLevel.Critical))
                {
                    Logger.LogCritical(ex, "Une exception s'est produite : {Message}", ex.Message);
                }

                // une liste incomplète ne doit pas être testée
                _sqlCheckCommands = null;
            }

            // Only reached as null after a failed fill. The partly filled queue has been
            // discarded, and an empty one replaces it.
            _sqlCheckCommands ??= [];
        }

        /// <summary>
        /// Executes every check command on the worker and sorts each module into an OK or error
        /// count by its module type. Both texts are rewritten after every command. It returns false
        /// only when there is nothing to run; otherwise it returns true whatever the error count.
        /// </summary>
        private bool RunCheckModules()
        {
            if (Logger.IsEnabled(LogLevel.Information))
            {
                Logger.LogInformation("Le programme va lancer un test des modules de la base de données <{DatabaseName}> (Version {CurrentDatabaseVersion}).\nCette procédure peut durer quelques minutes.", DB.DatabaseName, CurrentDatabaseVersion);
            }

            var sqlCheckCommands = SqlCheckCommands;

            if (sqlCheckCommands is null || sqlCheckCommands.Count == 0)
            {
                if (Logger.IsEnabled(LogLevel.Error))
                {
                    Logger.LogError("Le test des modules de la base de données <{DatabaseName}> ne peut pas se faire car aucune commande SQL n'est définie.", DB.DatabaseName);
                }

                return false;
            }

            var okList = new CheckResult();
            var errList = new CheckResult();

            foreach (var check in sqlCheckCommands)
            {
                // A command passes when Execute returns a value greater than zero. A result of 0
                // or less counts the module as an error.
                if (DB.Execute(check.SqlCommand, null) > 0)
                {
                    okList.AddCount(check);

                    if (Logger.IsEnabled(LogLevel.Information))
                    {
                        Logger.LogInformation("Test du module : {ModuleName} => OK", check.ModuleName);
                    }
                }
                else
                {
                    errList.AddCount(check);

                    if (Logger.IsEnabled(LogLevel.Warning))
                    {
                        Logger.LogWarning("Test du module : {ModuleName} => ERREUR", check.ModuleName);
                    }
                }

                // Rewritten inside the loop, so the texts reflect every command processed so far.
                ModuleCheckOkText = okList.ToString();
                ModuleCheckErrorText = errList.ToString();
            }

            if (Logger.IsEnabled(LogLevel.Information))
            {
                Logger.LogInformation("Fin du test des modules. {Count} module(s) testés.", sqlCheckCommands.Count);
            }

            if (errList.Total == 0)
            {
                if (Logger.IsEnabled(LogLevel.Information))
                {
                    Logger.LogInformation("Le test des modules de la base de données <{DatabaseName}> est passé avec succès.", DB.DatabaseName);
                }
            }
            else
            {
                Logger.LogWarning("Le test des modules de la base de données <{DatabaseName}> a généré {Total} erreur(s). Vérifiez le fichier de log pour en connaitre les détails.", DB.DatabaseName, errList.Total);
            }

            return true;
        }

        /// <summary>
        /// Runs the updater's pre-update code first. PreUpgradeNeedRestart returns
        /// UpgradePartialSuccess without running any SQL, and PreUpgradeError returns UpgradeError.
        /// After NotifyMainMigrationStarted, the exits shown call NotifyMainMigrationEnded:
        /// cancellation is rethrown and other preparation errors return UpgradeError. The final
        /// result maps the transaction outcome to success or error.
        /// </summary>
        private async Task<DatabaseUpgradeResult> RunUpdateAsync(BaseDapperUpdater updater, TickProgress? progress, CancellationToken cancellationToken = default)
        {
            if (Logger.IsEnabled(LogLevel.Information))
            {
                Logger.LogInformation("Mise à jour de la base de données <{DatabaseName}>. Version {OldVersion} -> {NewVersion}", DB.DatabaseName, updater.OldVersion, updater.NewVersion);
            }

            if (Logger.IsEnabled(LogLevel.Information))
            {
                Logger.LogInformation("Exécution du code optionnel avant la mise à jour de la base <{DatabaseName}>.", DB.DatabaseName);
            }

            var preUpgradeResult = await updater.ExecuteCodeBeforeUpdateAsync(cancellationToken);

            switch (preUpgradeResult)
            {
                case DatabasePreUpgradeResult.PreUpgradeNeedRestart:
                    return DatabaseUpgradeResult.UpgradePartialSuccess;

                case DatabasePreUpgradeResult.PreUpgradeError:
                    return DatabaseUpgradeResult.UpgradeError;

                case DatabasePreUpgradeResult.PreUpgradeSuccess:
                    break;

                // Any pre-upgrade value not listed above throws rather than proceeding with the
                // upgrade.
                default:
                    throw new NotImplementedException($"La valeur {preUpgradeResult} n'est pas implémentée.");
            }

            if (Logger.IsEnabled(LogLevel.Information))
            {
                Logger.LogInformation("Récupération des commandes SQL de mise à jour de la base <{DatabaseName}>.", DB.DatabaseName);
            }

            // Pairs with NotifyMainMigrationEnded, which is called on the cancel, error and
            // completion paths below.
            updater.NotifyMainMigrationStarted();
            SqlCommandsQueue sqlDeCommandes;
            try
            {
                sqlDeCommandes = await updater.PrepareSqlCommandsAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // L'appelant a requis l'interruption : relancer proprement, ne pas traiter comme une erreur.
                updater.NotifyMainMigrationEnded();
                throw;
            }
            catch (Exception ex)
            {
                if (Logger.IsEnabled(LogLevel.Error))
                {
                    Logger.LogError(ex, "Une erreur s'est produite lors de la préparation des commandes SQL de migration pour la base <{DatabaseName}> de la version {OldVersion} vers la version {NewVersion}.", DB.DatabaseName, updater.OldVersion, updater.NewVersion);
                }

                updater.NotifyMainMigrationEnded();

                return DatabaseUpgradeResult.UpgradeError;
            }

            var nbCommandes = sqlDeCommandes.Count;

            if (Logger.IsEnabled(LogLevel.Information))
            {
                Logger.LogInformation("Début du traitement des {NbCommandes} commandes SQL de mise à jour de la base <{DatabaseName}>.", nbCommandes, DB.DatabaseName);
            }

            // All prepared commands run in one transaction with the configured timeout and the
            // optional progress reporter. The updater's before-commit and after-commit callbacks
            // are passed as hooks.
            var result = await DB.ExecuteCommandsInTransactionAsync<TBulkCopyParams>(_defaultTimeOut, true, sqlDeCommandes, progress, updater.ExecuteCodeBeforeCommit, updater.ExecuteCodeAfterCommit, cancellationToken);

            updater.NotifyMainMigrationEnded();

            return result ?
                   DatabaseUpgradeResult.UpgradeSuccess :
                   DatabaseUpgradeResult.UpgradeError;
        }

        /// <summary>
        /// Counts checked modules by type for the summary texts. Total is the sum of the three
        /// counts. For example, two procedures and one view give Total 3 and "2 procédure(s), 1
        /// vue(s), 0 fonction(s)".
        /// </summary>
        private sealed class CheckResult
        {
            public CheckResult()
            {
                NombreProcedures = 0;
                NombreVues = 0;
                NombreFonctions = 0;
            }

            public int NombreFonctions
            {
                get;
                private set;
            }

            public int NombreProcedures
            {
                get;
                private set;
            }

            public int NombreVues
            {
                get;
                private set;
            }

            public int Total => NombreProcedures + NombreVues + NombreFonctions;

            /// <summary>
            /// A null command is treated as Unknown. Unknown and any other type outside Procedure,
            /// View and Function throw InvalidOperationException, naming the type. A value without
            /// an enum name is shown as "UnknownEnumName".
            /// </summary>
            public void AddCount(SqlCheckCommand? cmd)
            {
                var modul = cmd?.ModuleType ?? SqlModuleType.Unknown;
                var typeName = Enum.GetName(modul) ?? "UnknownEnumName";

                switch (modul)
                {
                    case SqlModuleType.Procedure:
                        NombreProcedures++;
                        break;

                    case SqlModuleType.View:
                        NombreVues++;
                        break;

                    case SqlModuleType.Function:
                        NombreFonctions++;
                        break;

                    case SqlModuleType.Unknown:
                        throw new InvalidOperationException("Le type de module '{0}' n'est pas reconnu par ce compteur".ToFormatInvariant(typeName));

                    default:
                        throw new InvalidOperationException("Le type de module '{0}' n'est pas reconnu par ce compteur".ToFormatInvariant(typeName));
                }
            }

            /// <summary>
            /// Formatted with the invariant culture, in the fixed order procedures, views,
            /// functions.
            /// </summary>
            public override string ToString()
            {
                return "{0} procédure(s), {1} vue(s), {2} fonction(s)".ToFormatInvariant(NombreProcedures, NombreVues, NombreFonctions);
            }
        }
    }
}
