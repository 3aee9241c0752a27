using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.Json;
using Dapper;
using GallaTor.Core;
using GallaTor.Extensions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace GallaTor.Data {
    /// <summary>
    /// Base for one migration step of one database, from OldVersion to NewVersion as encoded in the
    /// derived class name. Derived classes queue SQL through Enqueue, and BaseDapperDBUpgrader runs
    /// that queue in one transaction.
    /// </summary>
    public abstract class BaseDapperUpdater : DisposableObject {

        /// <summary>
        /// Prepended to every message template, so its placeholders take the first arguments:
        /// DatabaseName, then DbTransGuid for TRANSLOGPREFIX, then the caller's p1..p3. For
        /// example, LogDebug("Rows {Count}", 5) inside a transaction logs with (DatabaseName,
        /// TransactionGuid, 5).
        /// </summary>
        private const string LOGPREFIX = "[{DatabaseName}] ";
        private const string TRANSLOGPREFIX = "[{DatabaseName} Transaction {DbTransGuid}] ";

        private readonly IServiceProvider _serviceProvider;
        private readonly SqlCommandsQueue _sqlCommands;

        private bool _disposedValue;
        private bool _commandsPrepared;
        private bool _mainMigrationInProgress;

        private ILogger? _logger;
        private IDbStore? _dbStore;
        private DapperDBWorker? _dbWorker;

        /// <summary>
        /// Initializes a new instance of the updater for the specified database.
        /// </summary>
        /// <remarks>The old and new versions are read from the name of the derived class, which must be a valid migration class name.</remarks>
        /// <param name="dbUid">The unique identifier of the database to update. Cannot be null.</param>
        /// <param name="serviceProvider">The service provider used to resolve dependencies. Cannot be null.</param>
        /// <exception cref="System.InvalidOperationException">Thrown when the derived class name is not a valid migration class name.</exception>
        protected BaseDapperUpdater(DBId dbUid, IServiceProvider serviceProvider) {
            ArgumentNullException.ThrowIfNull(dbUid);
            ArgumentNullException.ThrowIfNull(serviceProvider);
            _serviceProvider = serviceProvider;
            // One queue per instance, shared by Enqueue, PrepareSqlCommandsAsync and
            // ExecuteAdditionnalQueuedCommands.
            _sqlCommands = new SqlCommandsQueue();

            var type = GetType();
            string className = type.Name ?? "UnknowClassName";
            // Validation runs first, and the parse below relies on a name it has accepted.
            if (!MigrationClassValidator.IsMigrationClass(type)) {
                throw new InvalidOperationException(CB_Data.BaseDapperUpdater_Ctor_InvalidClassName.ToFormatInvariant(className));
            }

            DatabaseUid = dbUid;
            // The versions sit as four characters each at index 7–10 and 13–16 of the class name.
            // For example, "0012" and "0013" there give OldVersion 12 and NewVersion 13. int.Parse
            // throws if those characters are not digits.
            OldVersion = new VersionDb(int.Parse(className.AsSpan(7, 4), CultureInfo.InvariantCulture));
            NewVersion = new VersionDb(int.Parse(className.AsSpan(13, 4), CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Gets the unique identifier for the associated database instance, providing access to its core identification
        /// and connection details.
        /// </summary>
        public DBId DatabaseUid { get; init; }
        /// <summary>
        /// Gets the version information representing the target version to which the system is being updated.
        /// </summary>
        public VersionDb NewVersion { get; init; }
        /// <summary>
        /// Gets the version information for the database prior to the most recent update.
        /// </summary>
        public VersionDb OldVersion { get; init; }
        /// <summary>
        /// Gets a value indicating whether one or more neighbor database requirements have been specified.
        /// </summary>
        [MemberNotNullWhen(true, nameof(NeighborDbRequirements))]
        internal bool HasNeighborDbRequirements => NeighborDbRequirements != null && NeighborDbRequirements.Count > 0;
        /// <summary>
        /// Gets a collection of requirements that must be satisfied by neighboring databases for proper operation.
        /// </summary>
        internal NeighborDbRequirementDictionary? NeighborDbRequirements { get; private set; }
        /// <summary>
        /// Gets the service provider used to resolve dependencies required by this instance.
        /// </summary>
        protected IServiceProvider ServiceProvider => _serviceProvider;
        /// <summary>
        /// Gets the DB store implementation used to retrieve services for database operations.
        /// </summary>
        protected IDbStore DBStore => _dbStore ??= ServiceProvider.GetRequiredService<IDbStore>();
        /// <summary>
        /// Gets the database worker used to perform database operations for the current database context.
        /// </summary>
        /// <remarks>The returned worker provides access to database functions such as executing commands or queries. This property is
        /// typically used within derived updater classes to interact with the database. The worker is lazily initialized on first
        /// access.</remarks>
        protected DapperDBWorker DB => _dbWorker ??= DBStore.NewWorker<DapperDBWorker>(DatabaseUid)
            ?? throw new InvalidOperationException(CB_Data.BaseDapperUpdater_NewWorker_Failed.ToFormatInvariant(DatabaseUid.ToLitteralString()));
        /// <summary>
        /// Gets the logger instance used for recording diagnostic and operational messages.
        /// </summary>
        /// <remarks>The logger is initialized on first access and is reused for subsequent operations. The logger name is
        /// derived from the current instance's type.</remarks>
        private ILogger Logger {
            get {
                if (_logger == null) {
                    var loggerFactory = ServiceProvider.GetRequiredService<ILoggerFactory>();
                    // The category is the derived class name.
                    _logger = loggerFactory.CreateLogger(GetType().Name);
                }
                return _logger;
            }
        }

        /// <summary>
        /// Prepares the SQL commands required for the update and populates the command queue.
        /// </summary>
        /// <remarks>This method should be called before executing the update to ensure that all necessary SQL
        /// commands are available in the queue. It is intended for internal use to prepare updates.
        /// The method populates the command queue from derived types only once, so subsequent calls return the existing
        /// commands.</remarks>
        /// <returns>A task that represents the asynchronous operation. The task result contains the queue of prepared SQL
        /// commands.</returns>
        internal async Task<SqlCommandsQueue> PrepareSqlCommandsAsync(CancellationToken cancellationToken = default) {
            // Checked before the early return, so a cancelled token throws even when the commands
            // are already prepared.
            cancellationToken.ThrowIfCancellationRequested();

            if (_commandsPrepared) {
                //Result has already run
                return _sqlCommands;
            }

            // The fill and the version commands run only on the first call. Later calls return the
            // same queue, including anything enqueued since.
            await FillSqlCommandsAsync(cancellationToken);
            // Cancellation during the fill is caught here, before the version commands are added.
            cancellationToken.ThrowIfCancellationRequested();

            // Called after the fill so whatever it enqueues follows the derived class's commands.
            AddVersionUpdateCommands();

            // Set only after both steps, so a cancelled or failed preparation is not treated as
            // done.
            _commandsPrepared = true;

            return _sqlCommands;
        }

        /// <summary>
        /// Set by the upgrader just before preparing commands. It switches
        /// ExecuteAdditionnalQueuedCommands to leave the queue untouched.
        /// </summary>
        internal void NotifyMainMigrationStarted() {
            _mainMigrationInProgress = true;
        }

        /// <summary>
        /// Cleared once the transaction has run or the preparation has failed.
        /// </summary>
        internal void NotifyMainMigrationEnded() {
            _mainMigrationInProgress = false;
        }

        /// <summary>
        /// Executes pre-update logic for the database asynchronously.
        /// </summary>
        /// <param name="cancellationToken">A token to monitor for cancellation requests. If not provided, the operation will not be cancelled.</param>
        /// <returns>A task containing the result of the pre-update operation, indicating whether it was successful or requires additional handling.</returns>
        protected internal virtual async Task<DatabasePreUpgradeResult> ExecuteCodeBeforeUpdateAsync(CancellationToken cancellationToken = default) {
            // The default lets the migration go on at once. Override to return
            // PreUpgradeNeedRestart or PreUpgradeError.
            return DatabasePreUpgradeResult.PreUpgradeSuccess;
        }

        /// <summary>
        /// Executes custom logic before committing the current operation on the database.
        /// </summary>
        /// <param name="db">The database worker instance that can be used to interact with the database.</param>
        /// <returns>A Boolean value indicating whether the commit should proceed (true) or be aborted (false).</returns>
        protected internal virtual bool ExecuteCodeBeforeCommit(DapperDBWorker db) {
            // The default never vetoes the commit.
            return true;
        }

        /// <summary>
        /// Executes operations or logic that should occur after a successful database commit.
        /// </summary>
        /// <remarks>This method can be used to perform cleanup, logging, or other actions that depend on the
        /// successful completion of a database transaction. This method is executed in all cases, even if no other sql commands are executed. 
        /// It is not executed if the version does not change.</remarks>
        /// <returns>true if the post-commit operation completes successfully; otherwise, false.</returns>
        protected internal virtual bool ExecuteCodeAfterCommit() {
            return true;
        }

        /// <summary>
        /// Executes all additional SQL commands currently queued for the database.
        /// </summary>
        /// <remarks>Call this method to process commands that have been prepared in advance but require
        /// explicit execution. After execution, the internal command queue is cleared. This method is not thread-safe;
        /// ensure exclusive access to the database context during execution.</remarks>
        protected void ExecuteAdditionnalQueuedCommands() {
            // During the main migration, commands must stay queued so they run inside the
            // migration transaction. Draining them here would execute them early and outside it.
            if (_mainMigrationInProgress) {
                // Dans ce cas, cette fonction a été appelée depuis la fonction ApplyMigration de la base elle-même.
                return;
            }

            // Outside the main migration, each queued command runs right away, in order, with a
            // 300-second timeout. The queue is shared, so this also runs commands enqueued earlier
            // by other code in the updater.
            if (_sqlCommands.Count > 0) {
                do {
                    // Removed before it runs, so if Execute throws, this command is gone from the
                    // queue and the rest remain.
                    var sqlcommand = _sqlCommands.Dequeue();
                    if (sqlcommand.HasBeginLogMessage) {
                        LogInformation(sqlcommand.BeginLogMessage);
                    }
                    var dapperCommand = new CommandDefinition(sqlcommand.SqlCommand, commandTimeout: 300);
                    DB.Execute(dapperCommand);
                    if (sqlcommand.HasEndLogMessage) {
                        LogInformation(sqlcommand.EndLogMessage);
                    }
                } while (_sqlCommands.Count > 0);
            }
        }

        /// <summary>
        /// Adds a requirement that a database associated with the specified identifier is present and accessible.
        /// </summary>
        /// <param name="dbUid">The unique identifier of the database instance that must be available for the application to function correctly.
        /// Cannot be null.</param>
        /// <param name="version">The minimum required database schema version to add to neighbor database requirements.</param>
        protected void AddNeighborDbRequirement(DBId dbUid, int version) {
            // Defaults to RequireMinimumVersion.
            AddNeighborDbRequirement(dbUid, version, DbVersionRequirement.RequireMinimumVersion);
        }

        /// <summary>
        /// Adds a requirement that a database with the specified identifier and version must exist before initialization.
        /// </summary>
        /// <remarks>Use this method to ensure that all required databases are properly registered and versioned
        /// before your application starts. This helps prevent runtime errors due to missing or incompatible
        /// databases.</remarks>
        /// <param name="dbUid">The unique identifier of the database to register as a prerequisite. Cannot be null.</param>
        /// <param name="version">The version number of the database required for proper operation. Must be greater than zero.</param>
        /// <param name="mode">The database version requirement mode to apply when adding the neighbor database requirement.</param>
        protected void AddNeighborDbRequirement(DBId dbUid, int version, DbVersionRequirement mode) {
            // Created on first use, so HasNeighborDbRequirements stays false until a requirement
            // is added.
            NeighborDbRequirements ??= [];
            // Keyed by database id, one requirement per neighbour database.
            NeighborDbRequirements.Add(dbUid, new NeighborDbRequirement(dbUid, version, mode));
        }

        /// <summary>
        /// Adds a SQL command to the command queue for later execution.
        /// </summary>
        /// <param name="sql">The SQL command to enqueue for execution. Cannot be null or empty.</param>
        protected void Enqueue(string sql) {
            Enqueue(sql, string.Empty, string.Empty);
        }
        
        /// <summary>
        /// Adds a SQL command to the command queue for later execution, optionally including a log message to record
        /// before execution.
        /// </summary>
        /// <param name="sql">The SQL command to enqueue for execution. Cannot be null or empty.</param>
        /// <param name="beginLogMessage">A log message to record before the SQL command is executed. Can be empty if no pre-execution logging is
        /// required.</param>
        protected void Enqueue(string sql, string beginLogMessage) {
            Enqueue(sql, beginLogMessage, string.Empty);
        }

        /// <summary>
        /// Adds a SQL command to the queue for later execution, with optional log messages to be recorded before and
        /// after execution.
        /// </summary>
        /// <remarks>Use this method to defer the execution of SQL commands and optionally capture logging
        /// information before and after the command is processed. This is useful for batching operations or capturing
        /// audit information for database changes.</remarks>
        /// <param name="sql">The SQL command to enqueue for execution. Cannot be null or empty.</param>
        /// <param name="beginLogMessage">A log message to record before the SQL command is executed. Can be empty if no pre-execution logging is
        /// required.</param>
        /// <param name="endLogMessage">A log message to record after the SQL command is successfully executed. Can be empty if no post-execution
        /// logging is required.</param>
        protected void Enqueue(string sql, string beginLogMessage, string endLogMessage) {
            _sqlCommands.Enqueue(new UpdateSqlCommand(sql, beginLogMessage, endLogMessage));
        }

        /// <summary>
        /// Releases the unmanaged resources used by the object and optionally releases the managed resources.
        /// </summary>
        /// <remarks>This method supports the dispose pattern for proper resource management. Derived classes
        /// should override this method to release additional resources as needed. When implementing, call <c>base.Dispose(disposing)</c>
        /// at the end of the override to ensure proper cleanup.
        /// When <paramref name="disposing"/> is <see langword="true"/>, this method disposes the internal database
        /// worker (<see cref="_dbWorker"/>) if one was created.</remarks>
        /// <param name="disposing">true to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
        protected override void Dispose(bool disposing) {
            // Only a worker that was created is disposed. The flag makes repeated calls harmless,
            // and base.Dispose always runs.
            if (!_disposedValue) {
                if (disposing) {
                    _dbWorker?.Dispose();
                }
                _disposedValue = true;
            }

            base.Dispose(disposing);
        }
        
        protected void LogTrace(string message) {
            // Returns before touching DB when the level is off, so a disabled level never creates
            // the worker. Every Log* helper below follows the same pattern.
            if (!Logger.IsEnabled(LogLevel.Trace)) {
                return;
            }

            // Adds the transaction GUID to the prefix while the worker is inside a transaction, so
            // all lines of one migration transaction share it.
            if (DB.IsTransactionRunning) {
                Logger.LogTrace(TRANSLOGPREFIX + message, DB.DatabaseName, DB.TransactionGuid);
            }
            else {
                Logger.LogTrace(LOGPREFIX + message, DB.DatabaseName);
            }
        }

        protected void LogTrace(string message, object p1) {
            if (!Logger.IsEnabled(LogLevel.Trace)) {
                return;
            }

            if (DB.IsTransactionRunning) {
                Logger.LogTrace(TRANSLOGPREFIX + message, DB.DatabaseName, DB.TransactionGuid, p1);
            }
            else {
                Logger.LogTrace(LOGPREFIX + message, DB.DatabaseName, p1);
            }
        }

        protected void LogTrace(string message, object p1, object p2) {
            if (!Logger.IsEnabled(LogLevel.Trace)) {
                return;
            }

            if (DB.IsTransactionRunning) {
                Logger.LogTrace(TRANSLOGPREFIX + message, DB.DatabaseName, DB.TransactionGuid, p1, p2);
            }
            else {
                Logger.LogTrace(LOGPREFIX + message, DB.DatabaseName, p1, p2);
            }
        }

        protected void LogTrace(string message, object p1, object p2, object p3) {
            if (!Logger.IsEnabled(LogLevel.Trace)) {
                return;
            }

            if (DB.IsTransactionRunning) {
                Logger.LogTrace(TRANSLOGPREFIX + message, DB.DatabaseName, DB.TransactionGuid, p1, p2, p3);
            }
            else {
                Logger.LogTrace(LOGPREFIX + message, DB.DatabaseName, p1, p2, p3);
            }
        }

        protected void LogDebug(string message) {
            if (!Logger.IsEnabled(LogLevel.Debug)) {
                return;
            }

            if (DB.IsTransactionRunning) {
                Logger.LogDebug(TRANSLOGPREFIX + message, DB.DatabaseName, DB.TransactionGuid);
            }
            else {
                Logger.LogDebug(LOGPREFIX + message, DB.DatabaseName);
            }
        }

        protected void LogDebug(string message, object p1) {
            if (!Logger.IsEnabled(LogLevel.Debug)) {
                return;
            }

            if (DB.IsTransactionRunning) {
                Logger.LogDebug(TRANSLOGPREFIX + message, DB.DatabaseName, DB.TransactionGuid, p1);
            }
            else {
                Logger.LogDebug(LOGPREFIX + message, DB.DatabaseName, p1);
            }
        }

        protected void LogDebug(string message, object p1, object p2) {
            if (!Logger.IsEnabled(LogLevel.Debug)) {
                return;
            }

            if (DB.IsTransactionRunning) {
                Logger.LogDebug(TRANSLOGPREFIX + message, DB.DatabaseName, DB.TransactionGuid, p1, p2);
            }
            else {
                Logger.LogDebug(LOGPREFIX + message, DB.DatabaseName, p1, p2);
            }
        }

        protected void LogDebug(string message, object p1, object p2, object p3) {
            if (!Logger.IsEnabled(LogLevel.Debug)) {
                return;
            }

            if (DB.IsTransactionRunning) {
                Logger.LogDebug(TRANSLOGPREFIX + message, DB.DatabaseName, DB.TransactionGuid, p1, p2, p3);
            }
            else {
                Logger.LogDebug(LOGPREFIX + message, DB.DatabaseName, p1, p2, p3);
            }
        }
        
        protected void LogInformation(string message) {
            if (!Logger.IsEnabled(LogLevel.Information)) {
                return;
            }

            if (DB.IsTransactionRunning) {
                Logger.LogInformation(TRANSLOGPREFIX + message, DB.DatabaseName, DB.TransactionGuid);
            }
            else {
                Logger.LogInformation(LOGPREFIX + message, DB.DatabaseName);
            }
        }

        protected void LogInformation(string message, object p1) {
            if (!Logger.IsEnabled(LogLevel.Information)) {
                return;
            }

            if (DB.IsTransactionRunning) {
                Logger.LogInformation(TRANSLOGPREFIX + message, DB.DatabaseName, DB.TransactionGuid, p1);
            }
            else {
                Logger.LogInformation(LOGPREFIX + message, DB.DatabaseName, p1);
            }
        }

        protected void LogInformation(string message, object p1, object p2) {
            if (!Logger.IsEnabled(LogLevel.Information)) {
                return;
            }

            if (DB.IsTransactionRunning) {
                Logger.LogInformation(TRANSLOGPREFIX + message, DB.DatabaseName, DB.TransactionGuid, p1, p2);
            }
            else {
                Logger.LogInformation(LOGPREFIX + message, DB.DatabaseName, p1, p2);
            }
        }

        protected void LogInformation(string message, object p1, object p2, object p3) {
            if (!Logger.IsEnabled(LogLevel.Information)) {
                return;
            }

            if (DB.IsTransactionRunning) {
                Logger.LogInformation(TRANSLOGPREFIX + message, DB.DatabaseName, DB.TransactionGuid, p1, p2, p3);
            }
            else {
                Logger.LogInformation(LOGPREFIX + message, DB.DatabaseName, p1, p2, p3);
            }
        }

        protected void LogWarning(string message) {
            if (!Logger.IsEnabled(LogLevel.Warning)) {
                return;
            }

            if (DB.IsTransactionRunning) {
                Logger.LogWarning(TRANSLOGPREFIX + message, DB.DatabaseName, DB.TransactionGuid);
            }
            else {
                Logger.LogWarning(LOGPREFIX + message, DB.DatabaseName);
            }
        }

        protected void LogWarning(string message, object p1) {
            if (!Logger.IsEnabled(LogLevel.Warning)) {
                return;
            }

            if (DB.IsTransactionRunning) {
                Logger.LogWarning(TRANSLOGPREFIX + message, DB.DatabaseName, DB.TransactionGuid, p1);
            }
            else {
                Logger.LogWarning(LOGPREFIX + message, DB.DatabaseName, p1);
            }
        }

        protected void LogWarning(string message, object p1, object p2) {
            if (!Logger.IsEnabled(LogLevel.Warning)) {
                return;
            }

            if (DB.IsTransactionRunning) {
                Logger.LogWarning(TRANSLOGPREFIX + message, DB.DatabaseName, DB.TransactionGuid, p1, p2);
            }
            else {
                Logger.LogWarning(LOGPREFIX + message, DB.DatabaseName, p1, p2);
            }
        }

        protected void LogWarning(string message, object p1, object p2, object p3) {
            if (!Logger.IsEnabled(LogLevel.Warning)) {
                return;
            }

            if (DB.IsTransactionRunning) {
                Logger.LogWarning(TRANSLOGPREFIX + message, DB.DatabaseName, DB.TransactionGuid, p1, p2, p3);
            }
            else {
                Logger.LogWarning(LOGPREFIX + message, DB.DatabaseName, p1, p2, p3);
            }
        }

        protected void LogError(string message) {
            if (!Logger.IsEnabled(LogLevel.Error)) {
                return;
            }

            if (DB.IsTransactionRunning) {
                Logger.LogError(TRANSLOGPREFIX + message, DB.DatabaseName, DB.TransactionGuid);
            }
            else {
                Logger.LogError(LOGPREFIX + message, DB.DatabaseName);
            }
        }

        protected void LogError(string message, object p1) {
            if (!Logger.IsEnabled(LogLevel.Error)) {
                return;
            }

            if (DB.IsTransactionRunning) {
                Logger.LogError(TRANSLOGPREFIX + message, DB.DatabaseName, DB.TransactionGuid, p1);
            }
            else {
                Logger.LogError(LOGPREFIX + message, DB.DatabaseName, p1);
            }
        }

        protected void LogError(string message, object p1, object p2) {
            if (!Logger.IsEnabled(LogLevel.Error)) {
                return;
            }

            if (DB.IsTransactionRunning) {
                Logger.LogError(TRANSLOGPREFIX + message, DB.DatabaseName, DB.TransactionGuid, p1, p2);
            }
            else {
                Logger.LogError(LOGPREFIX + message, DB.DatabaseName, p1, p2);
            }
        }

        protected void LogError(string message, object p1, object p2, object p3) {
            if (!Logger.IsEnabled(LogLevel.Error)) {
                return;
            }

            if (DB.IsTransactionRunning) {
                Logger.LogError(TRANSLOGPREFIX + message, DB.DatabaseName, DB.TransactionGuid, p1, p2, p3);
            }
            else {
                Logger.LogError(LOGPREFIX + message, DB.DatabaseName, p1, p2, p3);
            }
        }

        /// <summary>
        /// The template is written out rather than built from the prefixes, with ex.Message as the
        /// last argument and the exception itself attached.
        /// </summary>
        protected void LogError(Exception ex) {
            if (!Logger.IsEnabled(LogLevel.Error)) {
                return;
            }

            if (DB.IsTransactionRunning) {
                Logger.LogError(ex, "[{DatabaseName} Transaction {DbTransGuid}] Une exception s'est produite : {Message}", DB.DatabaseName, DB.TransactionGuid, ex.Message);
            }
            else {
                Logger.LogError(ex, "[{DatabaseName}] Une exception s'est produite : {Message}", DB.DatabaseName, ex.Message);
            }
        }

        protected void LogCritical(string message) {
            if (!Logger.IsEnabled(LogLevel.Critical)) {
                return;
            }

            if (DB.IsTransactionRunning) {
                Logger.LogCritical(TRANSLOGPREFIX + message, DB.DatabaseName, DB.TransactionGuid);
            }
            else {
                Logger.LogCritical(LOGPREFIX + message, DB.DatabaseName);
            }
        }

        protected void LogCritical(string message, object p1) {
            if (!Logger.IsEnabled(LogLevel.Critical)) {
                return;
            }

            if (DB.IsTransactionRunning) {
                Logger.LogCritical(TRANSLOGPREFIX + message, DB.DatabaseName, DB.TransactionGuid, p1);
            }
            else {
                Logger.LogCritical(LOGPREFIX + message, DB.DatabaseName, p1);
            }
        }

        protected void LogCritical(string message, object p1, object p2) {
            if (!Logger.IsEnabled(LogLevel.Critical)) {
                return;
            }

            if (DB.IsTransactionRunning) {
                Logger.LogCritical(TRANSLOGPREFIX + message, DB.DatabaseName, DB.TransactionGuid, p1, p2);
            }
            else {
                Logger.LogCritical(LOGPREFIX + message, DB.DatabaseName, p1, p2);
            }
        }

        protected void LogCritical(string message, object p1, object p2, object p3) {
            if (!Logger.IsEnabled(LogLevel.Critical)) {
                return;
            }

            if (DB.IsTransactionRunning) {
                Logger.LogCritical(TRANSLOGPREFIX + message, DB.DatabaseName, DB.TransactionGuid, p1, p2, p3);
            }
            else {
                Logger.LogCritical(LOGPREFIX + message, DB.DatabaseName, p1, p2, p3);
            }
        }

        protected void LogCritical(Exception ex) {
            if (!Logger.IsEnabled(LogLevel.Critical)) {
                return;
            }

            if (DB.IsTransactionRunning) {
                Logger.LogCritical(ex, "[{DatabaseName} Transaction {DbTransGuid}] Une exception s'est produite : {Message}", DB.DatabaseName, DB.TransactionGuid, ex.Message);
            }
            else {
                Logger.LogCritical(ex, "[{DatabaseName}] Une exception s'est produite : {Message}", DB.DatabaseName, ex.Message);
            }
        }

        [CLSCompliant(false)]
        protected void LogSql(CommandDefinition command) {
            // Dapper's parameter object is logged only when present.
            if (command.Parameters == null) {
                LogSql(command.CommandText);
            } else {
                LogSql(command.CommandText, command.Parameters);
            }
        }

        protected void LogSql(string sql) {
            LogSql(sql, null);
        }

        protected void LogSql(string sql, object? param) {
            if (param == null) {
                LogDebug("Command : {sql}", sql.Flatten());
                return;
            }
            // Serialization runs whenever parameters are given, before LogDebug checks the level,
            // so it happens even with debug logging off.
            string jsonParam = JsonSerializer.Serialize(param);
            LogDebug("Command : {sql} Parameters : {jsonParam}", sql.Flatten(), jsonParam);
        }

        #region abstracts

        /// <summary>
        /// Called once by PrepareSqlCommandsAsync, after FillSqlCommandsAsync.
        /// </summary>
        protected abstract void AddVersionUpdateCommands();
        /// <summary>
        /// Enqueue the migration's SQL here. When run through the upgrader, calls to
        /// ExecuteAdditionnalQueuedCommands made from here leave the queue intact.
        /// </summary>
        protected abstract Task FillSqlCommandsAsync(CancellationToken cancellationToken = default);
        protected abstract string SqlFormat(object data);
        #endregion
    }
}
