using GallaTor.Core;
using GallaTor.Data.Common;
using GallaTor.Extensions;
using GallaTor.Logging;
using GallaTor.Monitoring;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace GallaTor.Data
{
    /// <summary>
    /// Base class for provider-specific Dapper workers. Each call gets its connection from one
    /// source: the transaction's connection while a transaction runs, otherwise the session's
    /// connection while a session runs, otherwise a new connection opened for that call and
    /// released when it ends. FreeDbConnection does nothing while a transaction or session runs, so
    /// those connections live until commit, rollback or CloseDbSession.
    /// </summary>
    public abstract class DapperDBWorker : DisposableObject, IDapperDbTransaction
    {
        #region Fields

        private const string SCHEMA_KEY_CODE = "<schema>";
        #region SQL optional context logging

        /// <summary>
        /// Each prefix is placed in front of the message template. Log prepends the matching values
        /// in the same order: database name, then transaction id, then session id.
        /// </summary>
        private const string LOGPREFIX = "[{DatabaseName}] ";

        private const string TRANSLOGPREFIX = "[{DatabaseName} Trans:{DbTransGuid}] ";

        private const string SESSIONLOGPREFIX = "[{DatabaseName} Session:{DbSessionGuid}] ";

        private const string SESSIONTRANSLOGPREFIX = "[{DatabaseName} Trans:{DbTransGuid} Session:{DbSessionGuid}] ";

        #endregion
        private readonly SqlCommandsQueue _dbCreateSqlQueue;
        /// <summary>
        /// Reference to the last connection this worker created outside a transaction or session,
        /// overwritten by each new one. Dispose and ResetConnectionState free whatever it points to
        /// at that time.
        /// </summary>
        private IDbConnection? _openedDbConnection;
        private ILogger? _logger;
        private bool _disposedValue;
        /// <summary>
        /// Null means the next EnsureConnectionAlive runs the validation query regardless of the
        /// interval.
        /// </summary>
        private DateTime? _lastConnectionValidationUtc;
        private bool _enableConnectionValidation;
        private LogLevel _sqlLogLevel;
        /// <summary>
        /// Lazy caches the first result of GiveDbDateFormat. In the default thread-safety mode an
        /// exception from the factory is cached too, so every later read rethrows it. The base
        /// GiveDbDateFormat throws NotImplementedException.
        /// </summary>
        private readonly Lazy<string> _dbDateFormat;
        private DBSession? _dbSession;

        #endregion
        #region Constructors

        /// <summary>
        /// iDefaultTimeOut replaces the 60 second initializer of DefaultTimeOut. DbUid stays
        /// DBId.None and CanUpdateDatabase stays false until DBStore sets them after construction.
        /// ILoggerFactory must be registered, or GetRequiredService throws.
        /// </summary>
        protected DapperDBWorker(DatabaseType eDB, DbConnectionString cnxString, IServiceProvider serviceProvider, int iDefaultTimeOut, string schema)
        {
            ArgumentNullException.ThrowIfNull(cnxString);
            ArgumentNullException.ThrowIfNull(serviceProvider);

            Services = serviceProvider;
            DatabaseType = eDB;
            ConnectionString = cnxString;
            DefaultTimeOut = iDefaultTimeOut;
            Schema = schema;

            DbUid = DBId.None;

            var loggerFactory = serviceProvider.GetRequiredService<ILoggerFactory>();
            // The logger category is the runtime type's short name, so each derived worker logs
            // under its own name.
            _logger = loggerFactory.CreateLogger(GetType().Name);
            _dbCreateSqlQueue = [];

            _dbDateFormat = new Lazy<string>(GiveDbDateFormat);

            _enableConnectionValidation = true;
            SetDefaultSqlLogLevel();
        }

        /// <summary>
        /// Finalizer path: Dispose(false) releases nothing database-related.
        /// </summary>
        ~DapperDBWorker()
        {
            Dispose(disposing: false);
        }

        #endregion
        #region Properties

        // Database
        public DbConnectionString ConnectionString { get; init; }

        public string DatabaseName => ConnectionString.DatabaseName ?? string.Empty;

        public string DBServerName => ConnectionString.DBServerName;

        public int DBServerPort => ConnectionString.DBServerPort;

        public DatabaseType DatabaseType { get; private set; }

        /// <summary>
        /// Each read calls the Find method again and nothing is cached, so a derived override that
        /// queries the database does so on every access.
        /// </summary>
        public DateTime DatabaseUpdateDate => FindDatabaseUpdateDate();

        public string DatabaseUpdateDatePropertyName => FindDatabaseUpdateDatePropertyName();

        public VersionDb DatabaseVersion => FindDatabaseVersion();

        public string DatabaseVersionPropertyName => FindDatabaseVersionPropertyName();

        public string Schema { get; private set; }

        // DBWorker
        public bool IsAvailable { get; internal set; }

        /// <summary>
        /// Set by DBStore: false for NewSelectOnlyWorker, true otherwise. The permission checks
        /// read it before every command.
        /// </summary>
        public bool CanUpdateDatabase { get; internal set; }

        public DBId DbUid { get; internal set; }

        protected IServiceProvider Services { get; init; }

        /// <summary>
        /// The initializer is always overwritten by the constructor. The value is used as the
        /// Dapper command timeout in seconds.
        /// </summary>
        protected int DefaultTimeOut { get; } = 60;

        /// <summary>
        /// Minimum time between two validation queries on a connection that is still open.
        /// </summary>
        protected virtual TimeSpan ConnectionValidationInterval => TimeSpan.FromMinutes(1);

        /// <summary>
        /// Total open attempts, the first one included.
        /// </summary>
        protected virtual int MaxConnectionRetries => 6;

        /// <summary>
        /// Base delay in milliseconds fed to GetRetryDelay.
        /// </summary>
        protected virtual int BaseRetryDelay => 1000;

        private string DatabaseTypeName => DatabaseType.ToString();

        #endregion
        #region Public methods
        #region Common

        /// <summary>
        /// Queued commands run later, in order and in one transaction, when CheckAndCreateDatabase
        /// or its async form executes. A null command throws at enqueue time rather than at
        /// execution.
        /// </summary>
        protected void EnqueueCreateDbSqlCommand(string sql)
        {
            ArgumentNullException.ThrowIfNull(sql);
            _dbCreateSqlQueue.Enqueue(new UpdateSqlCommand(sql));
        }

        /// <summary>
        /// _disposedValue makes the cleanup run only once, while base.Dispose is called on every
        /// call. From the finalizer (disposing false) no connection, transaction or session is
        /// touched.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
                    FreeDbAccessObjects();
                }
            }
            _disposedValue = true;

            // Call explicitly base class method
            base.Dispose(disposing);
        }

        protected virtual DateTime FindDatabaseUpdateDate()
        {
            return default;
        }

        protected virtual VersionDb FindDatabaseVersion()
        {
            return VersionDb.None;
        }

        /// <summary>
        /// Does nothing while a transaction or session is running, because the connection passed in
        /// is then the shared one and must outlive the call. A null connection is ignored.
        /// </summary>
        protected void FreeDbConnection(IDbConnection? dbCnx)
        {
            if (IsTransactionRunning || IsSessionRunning)
            {
                //L'objet de base de données est conservé afin de pouvoir intervenir dans la transaction.
                return;
            }

            if (dbCnx != null)
            {
                //Sécurité 1 : Le fait d'appeler cnx.Close()
                //OU cnx.Dispose()
                //Suffit à libérer le lock SQL (à vérifier au besoin via la vue "sys.dm_exec_requests")
                //Comparativement: Le fait d'appeler (cnx.Close(), cnx.Dispose() et GC.Collect() permet de saturé la mémoire entre 25000 et 50000 requêtes (SQL Server 2012 Express))
                //https://msdn.microsoft.com/fr-fr/library/system.data.sqlclient.sqlconnection.aspx
                //You do not have to explicitly close or dispose an SqlConnection.
                //Garder toujours la connection ouverte et ne pas en faire le dispose contribu à avoir des lock dans SQL :(

                //Sécurité 2 : Fermer une cnx encore ouverte
                //cnx.State peut valoir les valeurs suivantes :
                //Broken:The connection to the data source is broken. This can occur only after the connection has been opened. A connection in this state may be closed and then re-opened.(This value is reserved for future versions of the product.)
                //Closed:The connection is closed
                //Connecting:The connection object is connecting to the data source.
                //Executing:The connection object is executing a command. (This value is reserved for future versions of the product.)
                //Fetching: The connection object is retrieving data. (This value is reserved for future versions of the product.)
                //Open:The connection is open.
                if (dbCnx.State != ConnectionState.Closed)
                {
                    dbCnx.Close();
                }

                //Sécurité 3 : dispose d'une connexion fermée
                //Avec la sécurité 2, L'instruction ci-dessous libère tout de même les ressources saturés dans le Garbage Collector.
                //Inutile de continuer à saturer la mémoire avec GC.Collect(), cela ne fait que ralentir l'exécution du programme.
                dbCnx.Dispose();
                LogTrace("Disposed connection");
            }
        }

        /// <summary>
        /// Hook to replace a command before it runs. The returned context is disposed when the
        /// calling method returns, after the connection has been released. For the ExecuteReader
        /// methods that happens while the returned reader may still be open, so disposables in the
        /// context must not be needed by the reader.
        /// </summary>
        [CLSCompliant(false)]
        protected virtual EffectiveCommandContext CreateEffectiveCommand(CommandDefinition command, CancellationToken cancellationToken = default)
        {
            return new EffectiveCommandContext(command);
        }

        [CLSCompliant(false)]
        protected sealed class EffectiveCommandContext : IDisposable
        {
            public EffectiveCommandContext(CommandDefinition command, List<IDisposable>? disposables = null)
            {
                Command = command;
                Disposables = disposables;
            }

            public CommandDefinition Command { get; }

            private List<IDisposable>? Disposables { get; }

            /// <summary>
            /// Disposes the listed objects in order. An exception from one stops the rest.
            /// </summary>
            public void Dispose()
            {
                if (Disposables == null || Disposables.Count == 0)
                {
                    return;
                }

                foreach (IDisposable disposable in Disposables)
                {
                    disposable.Dispose();
                }
            }
        }

        /// <summary>
        /// Used by the Execute methods. A select-only worker rejects them whatever the SQL text, a
        /// SELECT included.
        /// </summary>
        protected void ThrowIfDapperOperationNotAllowed(string sqlStatement, [CallerMemberName] string callingMethodName = "unknown")
        {
            if (CanUpdateDatabase) return;

            throw new NotAllowedSqlOperationException(DatabaseName, sqlStatement, callingMethodName);
        }

        /// <summary>
        /// A select-only worker accepts only statements that, after Trim, start with "SELECT "
        /// including the trailing space, compared case-insensitively. For example, "  select id
        /// from t" passes. "SELECT" followed by a line break, "WITH q AS (...) SELECT" and "EXEC p"
        /// all throw NotAllowedSqlOperationException. Updatable workers skip the test entirely.
        /// </summary>
        protected void ThrowIfSqlOperationNotAllowed(string sqlStatement, [CallerMemberName] string callingMethodName = "unknown")
        {
            if (CanUpdateDatabase) return;

            string trimmedStatement = sqlStatement.Trim();

            // Exceptions: operations not altering data
            string[] allowedKeywords = [
                "SELECT " ];

            foreach (var keyword in allowedKeywords)
            {
                if (trimmedStatement.StartsWith(keyword, StringComparison.OrdinalIgnoreCase)) return;
            }

            throw new NotAllowedSqlOperationException(DatabaseName, trimmedStatement, callingMethodName);
        }

        protected virtual string GetConnectionValidationCommand()
        {
            return "SELECT 1";
        }

        /// <summary>
        /// Exponential backoff plus random jitter in [0, baseRetryDelay), capped at 10000 ms. With
        /// the default base of 1000, attempt 1 waits 1000 to 1999 ms, attempt 2 waits 2000 to 2999,
        /// attempt 3 waits 4000 to 4999 and attempt 4 waits 8000 to 8999. Attempt 5 computes 16000
        /// or more and is capped to 10000. No wait follows the last attempt, so six attempts wait
        /// at most 1999 + 2999 + 4999 + 8999 + 10000 = 28996 ms in total.
        /// </summary>
        protected virtual TimeSpan GetRetryDelay(int attempt, int baseRetryDelay, Exception exception)
        {
            // A base of 0 gives no jitter; a negative base makes Random.Next throw
            // ArgumentOutOfRangeException.
            int jitter = Random.Shared.Next(0, baseRetryDelay);
            double evalDelay = Math.Pow(2, attempt - 1) * baseRetryDelay + jitter;

            return TimeSpan.FromMilliseconds(Math.Min(10000d, evalDelay));
        }

        [CLSCompliant(false)]

        protected virtual DbCommand CreateDbCommand(IDbConnection dbCnx, CommandDefinition command)
        {
            // Only the DataTable methods call this method.
            throw new NotSupportedException();
        }

        /// <summary>
        /// While suspended, EnsureConnectionAlive neither reopens a closed session connection nor
        /// validates it.
        /// </summary>
        protected void SuspendConnectionValidation()
        {
            _enableConnectionValidation = false;
        }

        protected void ResumeConnectionValidation()
        {
            _enableConnectionValidation = true;
        }

        /// <summary>
        /// Drops transaction, session and connection state. Rollback errors are swallowed so the
        /// cleanup continues. Any running transaction is rolled back and disposed, a joined
        /// external one included. Transaction and _dbSession are cleared before FreeDbConnection,
        /// which would otherwise do nothing. A session connection is freed here only when it is the
        /// one held in _openedDbConnection.
        /// </summary>
        protected void ResetConnectionState()
        {
            try
            {
                Transaction?.Rollback();
            }
            catch
            {
            }

            Transaction?.Dispose();
            Transaction = null;

            _dbSession = null;

            FreeDbConnection(_openedDbConnection);
            _openedDbConnection = null;
            _lastConnectionValidationUtc = null;
        }

        /// <summary>
        /// Called from Dispose(true). Returns at once while a session is running, so disposing a
        /// worker with an open session leaves that connection open. A transaction this worker owns
        /// is rolled back; a joined one is left to its owner.
        /// </summary>
        private void FreeDbAccessObjects()
        {
            //Si une session a été ouverte, il faut que l'utilisateur ferme la connection en appelant "CloseDbSession()"
            if (IsSessionRunning)
            {
                return;
            }

            if (IsTransactionRunning && !HasExternalTransactionRunning && Transaction.Connection != null)
            {
                //Il s'agit d'un dispose alors on rollback la transaction (une transaction externe reste à son propriétaire)
                IDbConnection dbCnt = Transaction.Connection;
                // dbCnt was read before Rollback and Dispose because SqlClient, among other
                // providers, returns null from Transaction.Connection once the transaction has
                // ended.
                Transaction.Rollback();
                Transaction.Dispose();
                // Cleared before FreeDbConnection, which does nothing while a transaction is
                // running.
                Transaction = null;
                FreeDbConnection(dbCnt);
            }

            if (_openedDbConnection != null)
            {
                FreeDbConnection(_openedDbConnection);
                _openedDbConnection = null;
            }
        }

        #endregion
        #endregion
        #region Methods

        #region Common
        /// <summary>
        /// Format de date utilisé par le moteur de base de données pour les clauses WHERE et UPDATE
        /// </summary>
        protected string InternalDbDateFormat => _dbDateFormat.Value;

        protected virtual string GiveDbDateFormat() => throw new NotImplementedException("Le format de date par défaut de ce moteur de base de données n'est implémentée.");

        /// <summary>
        /// Invalid parts, such as month 13 or day 31 in a 30-day month, make the DateTime
        /// constructor throw ArgumentOutOfRangeException before any formatting.
        /// </summary>
        protected string InternalFormatSqlDate(int year, int month, int day, int hour, int minute, int second)
        {
            return InternalFormatSqlDate(new DateTime(year, month, day, hour, minute, second));
        }

        protected string InternalFormatSqlDate(int year, int month, int day)
        {
            return InternalFormatSqlDate(new DateTime(year, month, day, 0, 0, 0));
        }

        protected string InternalFormatSqlDate(DateTime dt)
        {
            // InvariantCulture keeps separators and digits independent of the thread culture.
            return dt.ToString(InternalDbDateFormat, CultureInfo.InvariantCulture);
        }

        public Task<bool> CompactDatabaseAsync(DatabaseShrinkMode shrinkMode, int shrinkTimeOut, CancellationToken cancellationToken = default)
        {
            return InternalCompactDatabaseAsync(shrinkMode, shrinkTimeOut, null, cancellationToken);
        }

        public Task<bool> CompactDatabaseAsync(DatabaseShrinkMode shrinkMode, int shrinkTimeOut, TickProgress progress, CancellationToken cancellationToken = default)
        {
            return InternalCompactDatabaseAsync(shrinkMode, shrinkTimeOut, progress, cancellationToken);
        }

        public bool CompactDatabase(DatabaseShrinkMode shrinkMode, int shrinkTimeOut)
        {
            return InternalCompactDatabase(shrinkMode, shrinkTimeOut, null);
        }

        public bool CompactDatabase(DatabaseShrinkMode shrinkMode, int shrinkTimeOut, TickProgress progress)
        {
            return InternalCompactDatabase(shrinkMode, shrinkTimeOut, progress);
        }

        protected abstract Task<IDbConnection> CreateDbConnectionAsync(string cnxString, CancellationToken cancellationToken = default);

        protected abstract IDbConnection CreateDbConnection(string cnxString);

        protected abstract void FillCommandsAfterDbCreated();

        protected abstract string FindDatabaseUpdateDatePropertyName();

        protected abstract string FindDatabaseVersionPropertyName();

        #endregion
        #region Logger

        /// <summary>
        /// Attache un logger personnalisé qui remplace le logger par défaut.
        /// </summary>
        /// <param name="logger"></param>
        public void AttachLogger(ILogger logger)
        {
            ArgumentNullException.ThrowIfNull(logger);

            _logger = logger;
            LogDebug("Un logger a été attaché au DBWorker lié à la base de données '{DatabaseName}' et celui-ci remplace le logger par défaut.", DatabaseName);
        }

        /// <summary>
        /// Only Trace, Debug, Information and None are accepted; Warning and above throw
        /// ArgumentException. None turns SQL logging off in LogSql.
        /// </summary>
        public void SetSqlLogLevel(LogLevel sqlLogLevel)
        {
            // The equality check comes first, so setting the current level returns without
            // logging.
            if (_sqlLogLevel == sqlLogLevel)
            {
                return;
            }

            LogLevel eAcceptedLogLevel = sqlLogLevel switch
            {
                LogLevel.Trace => sqlLogLevel,
                LogLevel.Debug => sqlLogLevel,
                LogLevel.Information => sqlLogLevel,
                LogLevel.None => sqlLogLevel,
                _ => throw new ArgumentException(CB_Data.DapperDBWorcker_SetSqlLogLevel_ArgumentException.ToFormatInvariant(sqlLogLevel, "Trace, Debug, Information, None"))
            };

            _sqlLogLevel = eAcceptedLogLevel;
            LogDebug("Le niveau de log des commandes SQL du DBWorker lié à la base de données '{DatabaseName}' a été changé en '{logLevel}'.", DatabaseName, _sqlLogLevel);
        }

        /// <summary>
        /// Attribue 'LogLevel.Debug' au paramètre '_sqlLogLevel'.
        /// </summary>
        public void SetDefaultSqlLogLevel() => _sqlLogLevel = LogLevel.Debug;

        protected void LogTrace(string message, params object[] args)
        {
            if (_logger != null && _logger.IsEnabled(LogLevel.Trace))
            {
                Log(LogLevel.Trace, message, args);
            }
        }

        protected void LogDebug(string message, params object[] args)
        {
            if (_logger != null && _logger.IsEnabled(LogLevel.Debug))
            {
                Log(LogLevel.Debug, message, args);
            }
        }

        protected void LogInformation(string message, params object[] args)
        {
            if (_logger != null && _logger.IsEnabled(LogLevel.Information))
            {
                Log(LogLevel.Information, message, args);
            }
        }

        protected void LogWarning(string message, params object[] args)
        {
            if (_logger != null && _logger.IsEnabled(LogLevel.Warning))
            {
                Log(LogLevel.Warning, message, args);
            }
        }

        protected void LogError(string message, params object[] args)
        {
            if (_logger != null && _logger.IsEnabled(LogLevel.Error))
            {
                Log(LogLevel.Error, message, args);
            }
        }

        protected void LogError(Exception ex)
        {
            if (_logger != null && _logger.IsEnabled(LogLevel.Error))
            {
                Log(LogLevel.Error, ex);
            }
        }

        protected void LogCritical(string message, params object[] args)
        {
            if (_logger != null && _logger.IsEnabled(LogLevel.Critical))
            {
                Log(LogLevel.Critical, message, args);
            }
        }

        protected void LogCritical(Exception ex)
        {
            if (_logger != null && _logger.IsEnabled(LogLevel.Critical))
            {
                Log(LogLevel.Critical, ex);
            }
        }

        [CLSCompliant(false)]
        protected void LogSql(CommandDefinition command)
        {
            if (_logger == null) return;

            // A command without parameters is logged with the text-only template.
            if (command.Parameters == null)
            {
                LogSql(command.CommandText);
                return;
            }

            LogSql(command.CommandText, command.Parameters);
        }

        protected void LogSql(string sql)
        {
            if (_logger == null) return;

            LogSql(sql, null);
        }

        protected void LogSql(string sql, object param)
        {
            // SQL text is written only when a logger exists, the SQL level is not None and the
            // logger has that level enabled. Parameters are serialised to JSON only on that path.
            if (_logger == null || _sqlLogLevel == LogLevel.None || !_logger.IsEnabled(_sqlLogLevel)) return;

            if (param == null)
            {
                Log(_sqlLogLevel, "Command : {sql}", sql.Flatten());
            }
            else
            {
                string? jsonParam = _logger.ConvertToJsonForLog(param);
                Log(_sqlLogLevel, "Command : {sql} Parameters : {jsonParam}", sql.Flatten(), jsonParam);
            }
        }

        /// <summary>
        /// Ecrit le message fournit dans la log de l'évènement sous forme d'information.
        /// /!\ ATTENTION /!\ Si un objet DBTransaction est ouvert, la log contient un 'GUID de transaction'.
        /// </summary>
        /// <param name="level"></param>
        /// <param name="message"></param>
        /// <param name="args"></param>
        private void Log(LogLevel level, string message, params object[] args)
        {
            // The chosen prefix must match the values passed to JoinBefore. A session with a
            // transaction uses both ids, transaction first.
            if (_logger == null) return;

            if (IsSessionRunning)
            {
                if (IsTransactionRunning)
                {
                    string logTransGuid = GetDbTransGuidForLog();

                    //Log à l'intérieur d'une session ouverte et d'une transaction active
                    _logger.Log(level, SESSIONTRANSLOGPREFIX + message, args.JoinBefore(DatabaseName, logTransGuid, _dbSession.SessionId));
                }
                else
                {
                    _logger.Log(level, SESSIONLOGPREFIX + message, args.JoinBefore(DatabaseName, _dbSession.SessionId));
                }

                return;
            }

            if (IsTransactionRunning)
            {
                string logTransGuid = GetDbTransGuidForLog();

                _logger.Log(level, TRANSLOGPREFIX + message, args.JoinBefore(DatabaseName, logTransGuid));
            }
            else
            {
                _logger.Log(level, LOGPREFIX + message, args.JoinBefore(DatabaseName));
            }
        }

        private void Log(LogLevel level, Exception ex)
        {
            if (_logger == null) return;

            if (IsSessionRunning)
            {
                if (IsTransactionRunning)
                {
                    string logTransGuid = GetDbTransGuidForLog();

                    //Log à l'intérieur d'une session ouverte et d'une transaction active
                    _logger.Log(level, ex, "[{DatabaseName} Trans:{DbTransGuid} Session:{DbSessionGuid}] Une exception s\'est produite : {Messsage}", DatabaseName, logTransGuid, _dbSession.SessionId, ex.Message);
                }
                else
                {
                    _logger.Log(level, ex, "[{DatabaseName} Session:{DbSessionGuid}] Une exception s\'est produite : {Messsage}", DatabaseName, _dbSession.SessionId, ex.Message);
                }

                return;
            }

            if (IsTransactionRunning)
            {
                string logTransGuid = GetDbTransGuidForLog();

                _logger.Log(level, ex, "[{DatabaseName} Trans:{DbTransGuid}] Une exception s\'est produite : {Messsage}", DatabaseName, logTransGuid, ex.Message);
            }
            else
            {
                _logger.Log(level, ex, "[{DatabaseName}] Une exception s\'est produite : {Messsage}", DatabaseName, ex.Message);
            }
        }

        /// <summary>
        /// Cette méthode a pour but d'unifier toute les méthodes de loggin du DBWorker concernant la transaction en cours. 
        /// </summary>
        private string GetDbTransGuidForLog()
        {
            // A trailing asterisk marks a joined external transaction in the logs, as in "<guid>*"
            // against "<guid>" for the owning worker.
            if (!HasExternalTransactionRunning)
            {
                return TransactionGuid.ToString();
            }

            return $"{TransactionGuid}*";
        }

        #endregion
        #region Session

        /// <summary>
        /// After a true result the compiler treats _dbSession as non-null, so callers skip the null
        /// check.
        /// </summary>
        [MemberNotNullWhen(returnValue: true, nameof(_dbSession))]
        public bool IsSessionRunning => _dbSession != null;

        /// <summary>
        /// Start a session to lock database if this database server support multi sessions.
        /// </summary>
        public async Task<Guid> StartDbSessionAsync(CancellationToken cancellationToken = default)
        {
            // Returns Guid.Empty if a session is already running. CloseDbSession ignores
            // Guid.Empty, so a caller that got Empty cannot close a session someone else started.
            if (IsSessionRunning)
            {
                return Guid.Empty;
            }

            // The connection is obtained before _dbSession is set, so this goes through the
            // transaction's connection or the new-connection path, not the session path. A new
            // connection is also recorded in _openedDbConnection.
            IDbConnection cnt = await GetDbConnectionAsync(cancellationToken);
            Guid sessionId = Guid.NewGuid();

            //The newly opened connection when creating a session is OWNED but not managed by '_openedDbConnection'
            LogTrace("Starting new DB session {SessionId}", sessionId);
            _dbSession = new DBSession(sessionId, dbConnection: cnt);

            return sessionId;
        }

        public void CloseDbSession(Guid sessionId)
        {
            // Only the id returned by StartDbSessionAsync closes the session. Any other id,
            // Guid.Empty included, is ignored without error.
            if (!IsSessionRunning)
            {
                return;
            }

            if (_dbSession.SessionId != sessionId)
            {
                return;
            }

            _dbSession = null;

            // With a transaction still running, the connection is left to it. Commit or rollback
            // frees it later, since the session no longer holds it.
            if (Transaction == null)
            {
                // FreeDbAccessObjects now passes its session guard because _dbSession was cleared
                // first.
                FreeDbAccessObjects();
                LogTrace("Closed DB session {sessionId} and cleaned up 'DB Access Objects'.", sessionId);
                return;
            }

            LogTrace("Closed DB session {sessionId}", sessionId);
        }

        /// <summary>
        /// Requires a running session. A key already set in this session is skipped silently even
        /// if the value differs, and the new value is not sent. The key is registered only after
        /// the call succeeds, so a failed call can be retried.
        /// </summary>
        public void SetSessionContext<T>(string key, T value) where T : struct
        {
            if (!IsSessionRunning)
            {
                throw new InvalidOperationException(CB_Data.DapperDBWorker_SetSessionContext_NoSession);
            }

            if (_dbSession.HasSessionContext(key))
            {
                return;
            }

            LogTrace("Adding context ({key}={value}) to DB Session", key, value);
            // sys.sp_set_session_context is a SQL Server system procedure. It runs through
            // Execute, so a select-only worker throws NotAllowedSqlOperationException here.
            Execute("EXEC sys.sp_set_session_context @key, @value;", new { Key = key, Value = value });

            _dbSession.RegisterSessionContext(key);
        }

        /// <summary>
        /// Tracks which context keys were set on the session connection. RegisterSessionContext
        /// throws on a key already present.
        /// </summary>
        private sealed class DBSession
        {
            private readonly HashSet<string> _context;

            public DBSession(Guid sessionId, IDbConnection dbConnection)
            {
                _context = [];
                SessionId = sessionId;
                Connection = dbConnection;
            }

            public Guid SessionId { get; init; }

            public IDbConnection? Connection { get; init; }

            public bool HasSessionContext(string key) => _context.Contains(key);

            public void RegisterSessionContext(string key)
            {
                if (_context.Contains(key))
                {
                    throw new InvalidOperationException(CB_Data.DapperDBWorker_DBSession_RegisterSessionContext_InvalidOperationException.ToFormatInvariant(key));
                }

                _ = _context.Add(key);
            }
        }
        #endregion
        #region Transaction

        // External transaction
        [MemberNotNullWhen(returnValue: true, nameof(Transaction))]
        public bool IsTransactionRunning => Transaction != null;

        /// <summary>
        /// True only between JoinExternalTransaction and DetachExternalTransaction. The Transaction
        /// then belongs to another worker.
        /// </summary>
        public bool HasExternalTransactionRunning { get; private set; }

        public IDbTransaction? Transaction { get; private set; }

        /// <summary>
        /// Guid.Empty whenever this worker neither owns nor has joined a transaction.
        /// </summary>
        public Guid TransactionGuid { get; private set; }

        /// <summary>
        /// Shares another worker's IDbTransaction instead of opening a connection, so this worker's
        /// calls then run on the owner's connection and transaction. Only one level is allowed: a
        /// worker that itself joined cannot be joined. Commit and rollback stay with the owner, and
        /// FreeDbAccessObjects never rolls back a joined transaction.
        /// </summary>
        public void JoinExternalTransaction(DapperDBWorker dbWorker)
        {
            ArgumentNullException.ThrowIfNull(dbWorker);

            if (IsTransactionRunning)
            {
                throw new InvalidOperationException(CB_Data.DapperDBWorker_JoinExistingTransaction_TransactionRunningException);
            }

            if (IsSessionRunning)
            {
                throw new InvalidOperationException(CB_Data.DapperDBWorker_JoinExistingTransaction_SessionRunningException);
            }

            if (!dbWorker.IsTransactionRunning)
            {
                throw new InvalidOperationException(CB_Data.DapperDBWorker_JoinExistingTransaction_MissingTransactionException);
            }

            if (dbWorker.HasExternalTransactionRunning)
            {
                throw new InvalidOperationException(CB_Data.DapperDBWorker_JoinExistingTransaction_NestedExternalException);
            }

            LogTrace("Joined external transaction {TransactionGuid}", dbWorker.TransactionGuid);
            // TransactionGuid is copied too, so IsValidTransGuid on this worker accepts the
            // owner's id.
            Transaction = dbWorker.Transaction;
            TransactionGuid = dbWorker.TransactionGuid;
            HasExternalTransactionRunning = true;
        }

        public void DetachExternalTransaction()
        {
            if (!HasExternalTransactionRunning)
            {
                throw new InvalidOperationException(CB_Data.DapperDBWorker_DetachExternalTransaction_InvalidOperationException);
            }

            Guid dbTransGuid = TransactionGuid;
            if (IsSessionRunning)
            {
                // A session started after joining holds the owner's connection. CloseDbSession
                // sees Transaction still set and only drops the session, so that connection is not
                // freed.
                CloseDbSession(_dbSession.SessionId);
            }

            // Only the references are dropped. The transaction is neither committed, rolled back
            // nor disposed, because it belongs to the other worker.
            Transaction = null;
            TransactionGuid = Guid.Empty;
            HasExternalTransactionRunning = false;
            LogTrace("Detached from external transaction {dbTransGuid}", dbTransGuid);
        }

        public Guid BeginTransaction()
        {
            return BeginTransaction(IsolationLevel.ReadCommitted);
        }

        /// <summary>
        /// One transaction per worker. If a session is running, the transaction is opened on the
        /// session connection. Otherwise it opens on a new connection, which stays open until
        /// commit or rollback because FreeDbConnection skips it meanwhile.
        /// </summary>
        public Guid BeginTransaction(IsolationLevel eLevelIsolation)
        {
            if (Transaction != null)
            {
                throw new InvalidOperationException(CB_Data.DapperDBWorker_BeginTransaction_InvalidOperationException.ToFormatInvariant(DatabaseTypeName));
            }

            // Blocks on the asynchronous connection path, including its retry delays.
            IDbConnection cnx = GetDbConnectionAsync().GetAwaiter().GetResult();
            Transaction = cnx.BeginTransaction(eLevelIsolation);
            // The id is created only after BeginTransaction succeeds. If that call throws,
            // Transaction stays null and no id is issued.
            TransactionGuid = Guid.NewGuid();

            LogDebug("Begin transaction from previous connection");

            return TransactionGuid;
        }

        public async Task<Guid> BeginTransactionAsync(CancellationToken cancellationToken = default)
        {
            return await BeginTransactionAsync(IsolationLevel.ReadCommitted, cancellationToken);
        }

        /// <summary>
        /// Same rules as BeginTransaction, awaiting the connection instead of blocking on it.
        /// </summary>
        public async Task<Guid> BeginTransactionAsync(IsolationLevel eLevelIsolation, CancellationToken cancellationToken = default)
        {
            if (Transaction != null)
            {
                throw new InvalidOperationException(CB_Data.DapperDBWorker_BeginTransaction_InvalidOperationException.ToFormatInvariant(DatabaseTypeName));
            }

            IDbConnection cnx = await GetDbConnectionAsync(cancellationToken);
            Transaction = cnx.BeginTransaction(eLevelIsolation);
            TransactionGuid = Guid.NewGuid();

            LogDebug("Begin transaction from previous connection");

            return TransactionGuid;
        }

        public void CommitTransaction(Guid uid)
        {
            CommitTransaction(uid, null);
        }

        /// <summary>
        /// Progress is reported once before and once after the commit.
        /// </summary>
        public void CommitTransaction(Guid uid, TickProgress progress)
        {
            if (Transaction == null)
            {
                throw new InvalidOperationException(CB_Data.DapperDBWorker_CommitTransaction_NoTransToCommit.ToFormatInvariant(DatabaseTypeName));
            }

            // A wrong id returns silently. Nothing is committed, and the transaction stays open
            // and owned by this worker.
            if (!IsValidTransGuid(uid))
            {
                return;
            }

            try
            {
                progress?.Report();
                // A DbException is rethrown as InvalidOperationException; other exceptions pass
                // through unchanged. Either way the finally block ends the transaction.
                Transaction.Commit();
                progress?.Report();

                LogDebug("Committed transaction");
            }
            catch (DbException ex)
            {
                throw new InvalidOperationException(CB_Data.DapperDBWorker_CommitTransaction_InvalidOperationException.ToFormatInvariant(DatabaseTypeName), ex);
            }
            finally
            {
                // Runs even when Commit fails, so the worker is always left without a transaction
                // and can begin a new one.
                IDbConnection dbCnx = Transaction.Connection;
                Transaction.Dispose();
                // Cleared before FreeDbConnection, because FreeDbConnection does nothing while
                // IsTransactionRunning is true.
                Transaction = null;
                TransactionGuid = Guid.Empty;

                FreeDbConnection(dbCnx);
            }
        }

        /// <summary>
        /// Guid.Empty never matches, on either side. A default id therefore commits or rolls back
        /// nothing, and once a transaction ends and its id is reset to Empty, every id is rejected.
        /// </summary>
        public bool IsValidTransGuid(Guid uid)
        {
            if (TransactionGuid == Guid.Empty || uid == Guid.Empty)
            {
                return false;
            }

            return TransactionGuid == uid;
        }

        public void RollbackTransaction(Guid uid)
        {
            RollbackTransaction(uid, null);
        }

        /// <summary>
        /// Same rules as CommitTransaction. A wrong or empty id is ignored and a DbException is
        /// wrapped. The finally block always disposes and clears the transaction before freeing its
        /// connection.
        /// </summary>
        public void RollbackTransaction(Guid uid, TickProgress progress)
        {
            if (Transaction == null)
            {
                throw new InvalidOperationException(CB_Data.DapperDBWorker_RollbackTransaction_NoTransToRollback.ToFormatInvariant(DatabaseTypeName));
            }

            if (!IsValidTransGuid(uid))
            {
                return;
            }

            try
            {
                progress?.Report();
                Transaction.Rollback();
                progress?.Report();

                LogDebug("Rolled back transaction");
            }
            catch (DbException ex)
            {
                throw new InvalidOperationException(CB_Data.DapperDBWorker_RollbackTransaction_InvalidOperationException.ToFormatInvariant(DatabaseTypeName), ex);
            }
            finally
            {
                IDbConnection dbCnx = Transaction.Connection;
                Transaction.Dispose();
                Transaction = null;
                TransactionGuid = Guid.Empty;

                FreeDbConnection(dbCnx);
            }
        }

        public async Task<bool> ExecuteCommandsInTransactionAsync<TBulkCopyParams>(int iTimeout, bool bCommitIfSucccess, SqlCommandsQueue qSqlCommands, CancellationToken cancellationToken = default) where TBulkCopyParams : BaseQueryBulkCopyParams
        {
            return await ExecuteCommandsInTransactionAsync<TBulkCopyParams>(iTimeout, bCommitIfSucccess, qSqlCommands, null, null, null, cancellationToken);
        }

        public async Task<bool> ExecuteCommandsInTransactionAsync<TBulkCopyParams>(int iTimeout, bool bCommitIfSucccess, SqlCommandsQueue qSqlCommands, TickProgress progress, CancellationToken cancellationToken = default) where TBulkCopyParams : BaseQueryBulkCopyParams
        {
            return await ExecuteCommandsInTransactionAsync<TBulkCopyParams>(iTimeout, bCommitIfSucccess, qSqlCommands, progress, null, null, cancellationToken);
        }

        public async Task<bool> ExecuteCommandsInTransactionAsync<TBulkCopyParams>(int iTimeout, bool bCommitIfSucccess, SqlCommandsQueue qSqlCommands, TickProgress progress, Func<DapperDBWorker, bool> beforeCommitCode, CancellationToken cancellationToken = default) where TBulkCopyParams : BaseQueryBulkCopyParams
        {
            return await ExecuteCommandsInTransactionAsync<TBulkCopyParams>(iTimeout, bCommitIfSucccess, qSqlCommands, progress, beforeCommitCode, null, cancellationToken);
        }

        /// <summary>
        /// Runs every queued command in one ReadCommitted transaction owned by this worker. The
        /// queue is consumed: commands are dequeued as they run, so after a failure the commands
        /// not yet reached stay in the queue. An empty queue throws before any transaction is
        /// opened. A transaction already running on this worker, including a joined external one,
        /// makes BeginTransactionAsync throw InvalidOperationException. In that case transGuid
        /// stays Guid.Empty and the running transaction is left alone.
        /// </summary>
        public async Task<bool> ExecuteCommandsInTransactionAsync<TBulkCopyParams>(int iTimeout, bool bCommitIfSucccess, SqlCommandsQueue qSqlCommands, TickProgress progress, Func<DapperDBWorker, bool> beforeCommitCode, Func<bool> afterCommitCode, CancellationToken cancellationToken = default) where TBulkCopyParams : BaseQueryBulkCopyParams
        {
            ArgumentNullException.ThrowIfNull(qSqlCommands);

            if (qSqlCommands.Count == 0)
            {
                throw new InvalidOperationException("La file de commandes SQL est vide.");
            }

            int commandIndex = 0;
            // Read before the loop because the queue shrinks as commands are dequeued. It only
            // feeds the trace log, for example "[3/7]".
            int totalCommands = qSqlCommands.Count;
            Guid transGuid = Guid.Empty;

            try
            {
                transGuid = await BeginTransactionAsync(IsolationLevel.ReadCommitted, cancellationToken);

                // Serves every failure path, not only bulk copy. After it rolls back,
                // TransactionGuid is Guid.Empty, so the finally check finds nothing left to roll
                // back.
                bool RollbackTransAndBulkCopyFailed()
                {
                    progress?.Report();
                    LogTrace("ExecuteCommandsInTransactionAsync : Before rollback.");
                    RollbackTransaction(transGuid);
                    LogTrace("ExecuteCommandsInTransactionAsync : After rollback.");
                    return false;
                }

                do
                {
                    commandIndex++;
                    UpdateSqlCommand sqlCmd = qSqlCommands.Dequeue();
                    progress?.Report();

                    if (sqlCmd.HasBeginLogMessage)
                    {
                        LogInformation(sqlCmd.BeginLogMessage);
                    }

                    string sql = sqlCmd.SqlCommand;

                    LogTrace("ExecuteCommandsInTransactionAsync [{commandIndex}/{totalCommands}] : {sql}", commandIndex, totalCommands, sql);

                    // Ordinal, case-sensitive prefix test. A bulk entry is the keyword,
                    // DataConstants.Separator and a JSON payload, and only split part 1 is
                    // deserialized. An entry without a separator makes sqlCommandParts[1] throw
                    // IndexOutOfRangeException. That is not a DbException, so it propagates after
                    // the finally block rolls back.
                    if (sql.StartsWith(DataConstants.BulkCopyKeyword, StringComparison.Ordinal))
                    {
                        string[] sqlCommandParts = sql.Split(DataConstants.Separator);
                        // A null result throws InvalidOperationException. Like every
                        // non-DbException it is not caught here and leaves through the finally
                        // rollback.
                        TBulkCopyParams bulkParams = JsonSerializer.Deserialize<TBulkCopyParams>(sqlCommandParts[1]) ?? throw new InvalidOperationException(CB_Data.DapperDBWorker_RetreiveBulkParams_Failed);

                        LogInformation("ExecuteCommandsInTransactionAsync : Démarrage d'une opération BulkCopy() transactionnelle.");

                        // TBulkCopyParams is constrained to BaseQueryBulkCopyParams, so this
                        // always binds to the query-source overload, never the DataTable one. The
                        // base implementation returns -1, so bulk entries fail and roll back
                        // unless a derived class overrides it.
                        long iNbRows = await InternalBulkCopyAsync(bulkParams, progress, cancellationToken);

                        if (iNbRows < 0)
                        {
                            LogError("ExecuteCommandsInTransactionAsync : L'opération BulkCopy() a échoué.");
                            return RollbackTransAndBulkCopyFailed();
                        }

                        LogInformation("ExecuteCommandsInTransactionAsync : L'opération BulkCopy() s'est terminée avec succès et a permis la copie de {bulkNbRecords} enregistrements.", iNbRows);
                    }
                    else
                    {
                        try
                        {
                            // Queued commands carry no parameters. The text runs as is, enlisted
                            // in this transaction, with iTimeout as the command timeout in
                            // seconds.
                            var commandDefinition = new CommandDefinition(sql, null, Transaction, iTimeout, null, CommandFlags.Buffered, cancellationToken);
                            progress?.Report();

                            // Goes through ExecuteAsync, so on a select-only worker this throws
                            // NotAllowedSqlOperationException for every queued command. That is
                            // not a DbException, so it propagates and the finally block rolls
                            // back.
                            _ = await ExecuteAsync(commandDefinition, cancellationToken);
                        }
                        catch (DbException ex)
                        {
                            // Only DbException becomes a rollback and a false return. Cancellation
                            // and other errors propagate, and the finally block rolls back.
                            LogError(ex);
                            return RollbackTransAndBulkCopyFailed();
                        }
                    }

                    LogTrace("ExecuteCommandsInTransactionAsync [{commandIndex}/{totalCommands}] : Terminé", commandIndex, totalCommands);

                    if (sqlCmd.HasEndLogMessage)
                    {
                        LogInformation(sqlCmd.EndLogMessage);
                    }
                }
                while (qSqlCommands.Count > 0);

                progress?.Report();

                //Exécution de code de mise à jour si spécifié pour des données modifiées par sql
                if (beforeCommitCode != null)
                {
                    LogInformation("ExecuteCommandsInTransactionAsync : Exécution de code de mise à jour à la fin des instructions SQL avant le commit de la transaction.");
                    // Runs inside the still-open transaction and receives this worker, so calls it
                    // makes through the worker use the same connection and transaction. Returning
                    // false rolls everything back.
                    bool bCommitSucceeded = beforeCommitCode(this);
                    progress?.Report();

                    if (!bCommitSucceeded)
                    {
                        LogError("ExecuteCommandsInTransactionAsync : L'éxecution du code de mise à jour en fin à la fin des instructions SQL avant le commit de la transaction a échoué. La transaction va être annulée.");
                        return RollbackTransAndBulkCopyFailed();
                    }
                }

                // With bCommitIfSucccess false the commands still run and are then rolled back.
                // The method returns false even when every command succeeded, and afterCommitCode
                // is never called.
                if (bCommitIfSucccess)
                {
                    LogTrace("ExecuteCommandsInTransactionAsync : Before commit.");
                    CommitTransaction(transGuid);
                    LogTrace("ExecuteCommandsInTransactionAsync : After commit.");
                }
                else
                {
                    return RollbackTransAndBulkCopyFailed();
                }

                //Exécution de code de mise à jour si spécifié pour des données modifiées par sql
                if (bCommitIfSucccess && afterCommitCode != null)
                {
                    LogInformation("ExecuteCommandsInTransactionAsync : Exécution de code de mise à jour après le commit de la transaction.");
                    // Runs after the commit. Returning false makes the method return false
                    // although the data is already committed and stays so.
                    bool bCommitSucceeded = afterCommitCode();
                    progress?.Report();

                    if (!bCommitSucceeded)
                    {
                        LogError("ExecuteCommandsInTransactionAsync : L'éxecution du code de mise à jour après le commit de la transaction a échoué.");
                        return false;
                    }
                }

                return true;
            }
            catch (DbException ex)
            {
                // Catches a DbException not handled inside the loop, for example from opening the
                // transaction or from a bulk copy. CommitTransaction and RollbackTransaction
                // rethrow DbException as InvalidOperationException, which passes through this
                // catch.
                LogError(ex);
                return false;
            }
            finally
            {
                //La transaction ouverte ici, ni validée ni annulée suite à une erreur, est annulée
                if (IsValidTransGuid(transGuid))
                {
                    // After a commit or rollback TransactionGuid is Guid.Empty, so this runs only
                    // when an exception left the transaction open.
                    RollbackTransaction(transGuid);
                }
            }
        }

        public bool ExecuteCommandsInTransaction<TBulkCopyParams>(int iTimeout, bool bCommitIfSucccess, SqlCommandsQueue qSqlCommands) where TBulkCopyParams : BaseQueryBulkCopyParams
        {
            return ExecuteCommandsInTransaction<TBulkCopyParams>(iTimeout, bCommitIfSucccess, qSqlCommands, null, null, null);
        }

        public bool ExecuteCommandsInTransaction<TBulkCopyParams>(int iTimeout, bool bCommitIfSucccess, SqlCommandsQueue qSqlCommands, TickProgress progress) where TBulkCopyParams : BaseQueryBulkCopyParams
        {
            return ExecuteCommandsInTransaction<TBulkCopyParams>(iTimeout, bCommitIfSucccess, qSqlCommands, progress, null, null);
        }

        public bool ExecuteCommandsInTransaction<TBulkCopyParams>(int iTimeout, bool bCommitIfSucccess, SqlCommandsQueue qSqlCommands, TickProgress progress, Func<DapperDBWorker, bool> beforeCommitCode) where TBulkCopyParams : BaseQueryBulkCopyParams
        {
            return ExecuteCommandsInTransaction<TBulkCopyParams>(iTimeout, bCommitIfSucccess, qSqlCommands, progress, beforeCommitCode, null);
        }

        /// <summary>
        /// Same steps and rules as ExecuteCommandsInTransactionAsync, but with blocking calls and
        /// no cancellation. Bulk entries go to InternalBulkCopy, whose base implementation also
        /// returns -1.
        /// </summary>
        public bool ExecuteCommandsInTransaction<TBulkCopyParams>(int iTimeout, bool bCommitIfSucccess, SqlCommandsQueue qSqlCommands, TickProgress progress, Func<DapperDBWorker, bool> beforeCommitCode, Func<bool> afterCommitCode) where TBulkCopyParams : BaseQueryBulkCopyParams
        {
            ArgumentNullException.ThrowIfNull(qSqlCommands);

            if (qSqlCommands.Count == 0)
            {
                throw new InvalidOperationException("La file de commandes SQL est vide.");
            }

            int commandIndex = 0;
            int totalCommands = qSqlCommands.Count;
            Guid transGuid = Guid.Empty;

            try
            {
                transGuid = BeginTransaction(IsolationLevel.ReadCommitted);

                bool RollbackTransAndBulkCopyFailed()
                {
                    progress?.Report();
                    LogTrace("ExecuteCommandsInTransaction : Before rollback.");
                    RollbackTransaction(transGuid);
                    LogTrace("ExecuteCommandsInTransaction : After rollback.");
                    return false;
                }

                do
                {
                    commandIndex++;
                    UpdateSqlCommand sqlCmd = qSqlCommands.Dequeue();
                    progress?.Report();

                    if (sqlCmd.HasBeginLogMessage)
                    {
                        LogInformation(sqlCmd.BeginLogMessage);
                    }

                    string sql = sqlCmd.SqlCommand;
                    LogTrace("ExecuteCommandsInTransaction [{commandIndex}/{totalCommands}] : {sql}", commandIndex, totalCommands, sql);

                    if (sql.StartsWith(DataConstants.BulkCopyKeyword, StringComparison.Ordinal))
                    {
                        string[] sqlCommandParts = sql.Split(DataConstants.Separator);
                        TBulkCopyParams bulkParams = JsonSerializer.Deserialize<TBulkCopyParams>(sqlCommandParts[1]) ?? throw new InvalidOperationException(CB_Data.DapperDBWorker_RetreiveBulkParams_Failed);

                        LogInformation("ExecuteCommandsInTransaction : Démarrage d'une opération BulkCopy() transactionnelle.");

                        long iNbRows = InternalBulkCopy(bulkParams, progress);

                        if (iNbRows < 0)
                        {
                            LogError("ExecuteCommandsInTransaction : L'opération BulkCopy() a échoué.");
                            return RollbackTransAndBulkCopyFailed();
                        }

                        LogInformation("ExecuteCommandsInTransaction : L'opération BulkCopy() s'est terminée avec succès et a permis la copie de {bulkNbRecords} enregistrements.", iNbRows);
                    }
                    else
                    {
                        try
                        {
                            // Default token: queued SQL cannot be cancelled in the synchronous
                            // path.
                            var commandDefinition = new CommandDefinition(sql, null, Transaction, iTimeout, null, CommandFlags.Buffered, default);

                            progress?.Report();
                            // Execute rejects every call on a select-only worker. The
                            // NotAllowedSqlOperationException propagates and the finally block
                            // rolls back.
                            _ = Execute(commandDefinition);
                        }
                        catch (DbException ex)
                        {
                            LogError(ex);
                            return RollbackTransAndBulkCopyFailed();
                        }
                    }

                    LogTrace("ExecuteCommandsInTransaction [{commandIndex}/{totalCommands}] : Terminé", commandIndex, totalCommands);

                    if (sqlCmd.HasEndLogMessage)
                    {
                        LogInformation(sqlCmd.EndLogMessage);
                    }
                }
                while (qSqlCommands.Count > 0);

                progress?.Report();

                //Exécution de code de mise à jour si spécifié pour des données modifiées par sql
                if (beforeCommitCode != null)
                {
                    LogInformation("ExecuteCommandsInTransaction : Exécution de code de mise à jour à la fin des instructions SQL avant le commit de la transaction.");
                    bool bCommitSucceeded = beforeCommitCode(this);
                    progress?.Report();

                    if (!bCommitSucceeded)
                    {
                        LogError("ExecuteCommandsInTransaction : L'éxecution du code de mise à jour en fin à la fin des instructions SQL avant le commit de la transaction a échoué. La transaction va être annulée.");
                        return RollbackTransAndBulkCopyFailed();
                    }
                }

                if (bCommitIfSucccess)
                {
                    LogTrace("ExecuteCommandsInTransaction : Before commit.");
                    CommitTransaction(transGuid);
                    LogTrace("ExecuteCommandsInTransaction : After commit.");
                }
                else
                {
                    return RollbackTransAndBulkCopyFailed();
                }

                //Exécution de code de mise à jour si spécifié pour des données modifiées par sql
                if (bCommitIfSucccess && afterCommitCode != null)
                {
                    LogInformation("ExecuteCommandsInTransaction : Exécution de code de mise à jour après le commit de la transaction.");
                    bool bCommitSucceeded = afterCommitCode();
                    progress?.Report();

                    if (!bCommitSucceeded)
                    {
                        LogError("ExecuteCommandsInTransaction : L'éxecution du code de mise à jour après le commit de la transaction a échoué.");
                        return false;
                    }
                }

                return true;
            }
            catch (DbException ex)
            {
                LogError(ex);
                return false;
            }
            finally
            {
                //La transaction ouverte ici, ni validée ni annulée suite à une erreur, est annulée
                if (IsValidTransGuid(transGuid))
                {
                    // Same guard as the async variant: only a transaction still open after an
                    // exception is rolled back here.
                    RollbackTransaction(transGuid);
                }
            }
        }

        #endregion
        #endregion
        #region Protected methods
        #region Common
        /// <summary>
        /// Présume que la connection est toujours ouverte
        /// </summary>
        /// <returns></returns>
        internal async Task<bool> CheckConnectionAsync(CancellationToken cancellationToken = default)
        {
            // Returns true once a connection could be obtained; every exception, cancellation
            // included, becomes false. With the default retry settings a failure takes close to 30
            // s before false comes back. Outside a transaction or session the new connection is
            // closed again in finally; inside one, the shared connection is checked and kept. On
            // failure dbCnx stays null, because GetDbConnectionAsync has already disposed the
            // failed connection.
            IDbConnection? dbCnx = null;

            try
            {
                dbCnx = await GetDbConnectionAsync(cancellationToken);

                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                FreeDbConnection(dbCnx);
            }
        }

        /// <summary>
        /// Checks the transaction first, then the session, then creates a new connection. A
        /// transaction's connection passes through EnsureConnectionAliveAsync unchecked, since that
        /// method returns at once while a transaction runs. A session connection gets reopened or
        /// validated. A new connection replaces the reference in _openedDbConnection and resets the
        /// validation timestamp, so the next check on a session connection runs the query.
        /// </summary>
        protected virtual async Task<IDbConnection> GetDbConnectionAsync(CancellationToken cancellationToken = default)
        {
            LogTrace($"{nameof(GetDbConnectionAsync)} : START");

            //Si l'une des conditions ci-dessous n'est pas acceptée, une nouvelle connexion est créée
            if (IsTransactionRunning)
            {
                if (HasExternalTransactionRunning)
                {
                    LogTrace($"{nameof(GetDbConnectionAsync)} : Get existing connection from external transaction");
                }
                else
                {
                    LogTrace($"{nameof(GetDbConnectionAsync)} : Get existing connection from transaction");
                }

                //Toutes les opérations de base de données se font obligatoirement dans une transaction MAIS si une transaction est ouverte, il ne faut pas perdre la transaction donc la connectionS
                var cnt = Transaction.Connection ?? throw new InvalidOperationException(CB_Data.DapperDBWorker_GetDbConnection_CnxIsNull_Transaction.ToFormatInvariant(DbUid.ToLitteralString()));
                await EnsureConnectionAliveAsync(cnt, cancellationToken);
                return cnt;
            }

            if (IsSessionRunning)
            {
                LogTrace($"{nameof(GetDbConnectionAsync)} : Get existing connection from session");

                //Si une session est démarrée, une nouvelle connexion n'est pas crée, sinon, une nouvelle connexion est crée à chaque appel.
                var cnt = _dbSession.Connection ?? throw new InvalidOperationException(CB_Data.DapperDBWorker_GetDbConnection_CnxIsNull_Session.ToFormatInvariant(DbUid.ToLitteralString()));
                await EnsureConnectionAliveAsync(cnt, cancellationToken);
                return cnt;
            }

            LogTrace($"{nameof(GetDbConnectionAsync)} : Before {nameof(CreateDbConnectionAsync)}");

            // A null connection from CreateDbConnectionAsync throws InvalidOperationException
            // naming the DbUid.
            var dbCnx = await CreateDbConnectionAsync(ConnectionString.GetConnectionString(), cancellationToken)
                ?? throw new InvalidOperationException(CB_Data.DapperDBWorker_GetDbConnection_CnxIsNull.ToFormatInvariant(DbUid.ToLitteralString()));

            try
            {
                LogTrace($"{nameof(GetDbConnectionAsync)} : Before {nameof(OpenConnectionWithRetryAsync)}");

                await OpenConnectionWithRetryAsync(dbCnx, cancellationToken);

                _openedDbConnection = dbCnx;
                LogTrace($"{nameof(GetDbConnectionAsync)} : Created and opened new connection");

                _lastConnectionValidationUtc = null;

                LogTrace($"{nameof(GetDbConnectionAsync)} : END");

                return dbCnx;
            }
            catch
            {
                // A connection that never opened is disposed here and never recorded, so callers
                // only ever receive opened connections.
                dbCnx?.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Runs the creation commands once per worker. IsAvailable is set only when
        /// CheckAndCreateDatabaseAsync returns true. A false result throws
        /// DatabaseNotAvailableException and leaves IsAvailable false, so a later call tries again.
        /// </summary>
        protected async Task CheckDBAvailabilityAsync(CancellationToken cancellationToken = default)
        {
            LogTrace($"{nameof(CheckDBAvailabilityAsync)} : START");

            if (IsAvailable)
            {
                LogTrace($"{nameof(CheckDBAvailabilityAsync)} : Already available");
                return;
            }

            LogTrace($"{nameof(CheckDBAvailabilityAsync)} : Before {nameof(CheckAndCreateDatabaseAsync)}");

            bool result = await CheckAndCreateDatabaseAsync(ConnectionString, cancellationToken);

            LogTrace($"{nameof(CheckDBAvailabilityAsync)} : After {nameof(CheckAndCreateDatabaseAsync)} => {{result}}", result);

            if (!result)
            {
                LogTrace($"{nameof(CheckDBAvailabilityAsync)} : Database unavailable", result);

                throw new DatabaseNotAvailableException("La base de données [" + DatabaseName + "] n'est pas disponible sur le serveur.");
            }

            LogTrace($"{nameof(CheckDBAvailabilityAsync)} : Database [{{DatabaseName}}] marked available", DatabaseName);

            IsAvailable = true;
        }

        /// <summary>
        /// FillCommandsAfterDbCreated runs on every call and adds to the queue. Commands left over
        /// from a failed run stay queued and run again, ahead of those added next time. A non-empty
        /// queue runs in one committed transaction with a 60 second timeout through Execute, so a
        /// select-only worker throws NotAllowedSqlOperationException. An empty queue counts as
        /// success.
        /// </summary>
        protected virtual async Task<bool> CheckAndCreateDatabaseAsync(IDbConnectionString cnxString, CancellationToken cancellationToken = default)
        {
            FillCommandsAfterDbCreated();

            if (_dbCreateSqlQueue.Count > 0)
            {
                int nbSqlCommands = _dbCreateSqlQueue.Count;

                LogInformation("Exécution des commandes SQL après création de la base de données {DatabaseName} (Nb commandes SQL : {nbCommandes})",
                    DatabaseName, nbSqlCommands);

                bool result = await ExecuteCommandsInTransactionAsync<BaseQueryBulkCopyParams>(60, true, _dbCreateSqlQueue, cancellationToken);

                LogInformation($"{nameof(CheckAndCreateDatabaseAsync)} : {nameof(ExecuteCommandsInTransaction)} => {{result}}", result);
                return result;
            }

            return true;
        }

        /// <summary>
        /// A negative count is the failure signal read by BulkCopyAsync and
        /// ExecuteCommandsInTransactionAsync, and this default always fails.
        /// </summary>
        protected virtual Task<long> InternalBulkCopyAsync(BaseQueryBulkCopyParams bulkParams, TickProgress progress, CancellationToken cancellationToken = default)
        {
            LogError("No asynchronous 'BulkCopy' operation with query as source is implemented for this instance.");
            return Task.FromResult(-1L);
        }

        protected virtual Task<long> InternalBulkCopyAsync(BaseDataTableBulkCopyParams bulkParams, TickProgress progress, CancellationToken cancellationToken = default)
        {
            LogError("No asynchronous 'BulkCopy' operation with datatables as source is implemented for this instance.");
            return Task.FromResult(-1L);
        }

        /// <summary>
        /// MaxConnectionRetries counts attempts, not retries, so the default 6 means one try plus
        /// five retries. The same connection object is reopened on each attempt. Cancellation is
        /// checked before each attempt and during each delay. With MaxConnectionRetries at zero or
        /// less the loop never runs and lastException is null; throwing null raises
        /// NullReferenceException.
        /// </summary>
        protected async Task OpenConnectionWithRetryAsync(IDbConnection dbCnx, CancellationToken cancellationToken = default)
        {
            Exception? lastException = null;
            int attempt = 1;

            while (attempt <= MaxConnectionRetries)
            {
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    await OpenConnectionInternalAsync(dbCnx, cancellationToken);
                    // An exception from OnConnectionOpenedAsync counts as a failed attempt. The
                    // next attempt then calls open again on the same connection, which is already
                    // open.
                    await OnConnectionOpenedAsync(dbCnx, cancellationToken);

                    return;
                }
                catch (Exception ex)
                {
                    lastException = ex;
                    await OnConnectionOpenFailedAsync(dbCnx, ex, attempt, MaxConnectionRetries, cancellationToken);

                    if (attempt >= MaxConnectionRetries)
                    {
                        // A bare throw keeps the last attempt's exception and stack trace.
                        throw;
                    }

                    TimeSpan delay = GetRetryDelay(attempt, BaseRetryDelay, ex);
                    await Task.Delay(delay, cancellationToken);
                }

                ++attempt;
            }

            throw lastException!;
        }

        /// <summary>
        /// Provide specific provider logic to open connection asynchronously.
        /// </summary>
        protected virtual async Task OpenConnectionInternalAsync(IDbConnection dbCnx, CancellationToken cancellationToken)
        {
            // Providers not derived from DbConnection open synchronously on the calling thread,
            // and the token is not observed.
            if (dbCnx is DbConnection conn)
            {
                // Chemin asynchrone réel (SQLite, SqlClient réécrit…)
                await conn.OpenAsync(cancellationToken);
            }
            else
            {
                // Fallback synchrone pour les anciens providers
                dbCnx.Open();
            }
        }

        /// <summary>
        /// Provide specific provider logic to execute validation command asynchronously.
        /// </summary>
        protected virtual async Task ExecuteConnectionValidationAsync(IDbCommand command, CancellationToken cancellationToken)
        {
            // The scalar result is discarded; only an exception counts as a failed validation.
            if (command is DbCommand dbCommand)
            {
                // API DbCommand préférée à IDbCommand (pas d’ambiguïté)
                _ = await dbCommand.ExecuteScalarAsync(cancellationToken);
            }
            else
            {
                // Fallback synchrone pour les anciens providers
                _ = command.ExecuteScalar();
            }
        }

        /// <summary>
        /// Called after a connection has been successfully opened.
        /// </summary>
        protected virtual Task OnConnectionOpenedAsync(IDbConnection dbCnx, CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Called when an open operation fails before the next retry.
        /// </summary>
        protected virtual Task OnConnectionOpenFailedAsync(IDbConnection dbCnx, Exception exception, int attempt, int maxAttempts, CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Called when connection validation execution fails.
        /// </summary>
        protected virtual Task OnConnectionValidationFailedAsync(IDbConnection dbCnx, Exception exception, CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }

        // Garantit l'ouverture de la connexion + exécute une commande de validation de connexion une fois par tour si le temps de la période de validation de la connexion est écoulée.
        protected async Task EnsureConnectionAliveAsync(IDbConnection dbCnx, CancellationToken cancellationToken = default)
        {
            // Skipped while a transaction is running and while validation is suspended. A
            // connection not in the Open state is reopened with retries and returned without the
            // validation query and without updating the timestamp. Otherwise the query runs at
            // most once per ConnectionValidationInterval. The timestamp belongs to the worker, not
            // to a connection.
            ArgumentNullException.ThrowIfNull(dbCnx);

            // On ne valide pas une connexion détenue par une transaction
            if (IsTransactionRunning || HasExternalTransactionRunning)
            {
                return;
            }

            // On ne valide pas une connexion si désactivé
            if (!_enableConnectionValidation)
            {
                return;
            }

            try
            {
                if (dbCnx.State != ConnectionState.Open)
                {
                    await OpenConnectionWithRetryAsync(dbCnx, cancellationToken);
                    LogDebug(CB_Data.DapperDBWorker_EnsureConnectionAlive_NotAlive.ToFormatInvariant(DbUid.ToLitteralString()));

                    return;
                }

                // With the 1 minute default, a connection validated at time t is not queried again
                // by a call at t + 30 s. A call at t + 61 s runs GetConnectionValidationCommand
                // again.
                if (_lastConnectionValidationUtc.HasValue &&
                    DateTime.UtcNow - _lastConnectionValidationUtc.Value < ConnectionValidationInterval)
                {
                    return;
                }

                using (IDbCommand command = dbCnx.CreateCommand())
                {
                    command.CommandText = GetConnectionValidationCommand();
                    await ExecuteConnectionValidationAsync(command, cancellationToken);
                    // Set only after the query succeeds, so after a failure the next call
                    // validates again.
                    _lastConnectionValidationUtc = DateTime.UtcNow;
                }
            }
            catch (Exception ex)
            {
                // The hook runs first, then the original exception is rethrown.
                await OnConnectionValidationFailedAsync(dbCnx, ex, cancellationToken);
                throw;
            }
        }

        /// <summary>
        /// The base CreateDbCommand throws NotSupportedException, so GetDataTable and
        /// GetEmptyDataTableFrom only work when a derived class overrides it.
        /// </summary>
        [CLSCompliant(false)]
        protected async Task<DataTable> QueryAsDataTableAsync(IDbConnection dbCnx, CommandDefinition cmd)
        {
            using DbCommand sqlCmd = CreateDbCommand(dbCnx, cmd);

            var res = new DataTable();
            using DbDataReader sqlRes = await sqlCmd.ExecuteReaderAsync(cmd.CancellationToken);
            res.Load(sqlRes);
            return res;
        }

        internal bool CheckConnection()
        {
            // Synchronous counterpart of CheckConnectionAsync. It uses GetDbConnection and
            // blocking retry delays.
            IDbConnection? dbCnx = null;

            try
            {
                dbCnx = GetDbConnection();

                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                FreeDbConnection(dbCnx);
            }
        }

        /// <summary>
        /// In this class only CheckConnection calls this method. The synchronous query methods
        /// block on GetDbConnectionAsync instead, so they use CreateDbConnectionAsync and the async
        /// retry path.
        /// </summary>
        protected virtual IDbConnection GetDbConnection()
        {
            LogTrace($"{nameof(GetDbConnection)} : START");

            //Si l'une des conditions ci-dessous n'est pas acceptée, une nouvelle connexion est créée
            if (IsTransactionRunning)
            {
                if (HasExternalTransactionRunning)
                {
                    LogTrace($"{nameof(GetDbConnection)} : Get existing connection from external transaction");
                }
                else
                {
                    LogTrace($"{nameof(GetDbConnection)} : Get existing connection from transaction");
                }

                //Toutes les opérations de base de données se font obligatoirement dans une transaction MAIS si une transaction est ouverte, il ne faut pas perdre la transaction donc la connectionS
                var cnt = Transaction.Connection ?? throw new InvalidOperationException(CB_Data.DapperDBWorker_GetDbConnection_CnxIsNull_Transaction.ToFormatInvariant(DbUid.ToLitteralString()));
                EnsureConnectionAlive(cnt);
                return cnt;
            }

            if (IsSessionRunning)
            {
                LogTrace($"{nameof(GetDbConnection)} : Get existing connection from session");

                //Si une session est démarrée, une nouvelle connexion n'est pas crée, sinon, une nouvelle connexion est crée à chaque appel.
                var cnt = _dbSession.Connection ?? throw new InvalidOperationException(CB_Data.DapperDBWorker_GetDbConnection_CnxIsNull_Session.ToFormatInvariant(DbUid.ToLitteralString()));
                EnsureConnectionAlive(cnt);
                return cnt;
            }

            LogTrace($"{nameof(GetDbConnection)} : Before {nameof(CreateDbConnectionAsync)}");

            var dbCnx = CreateDbConnection(ConnectionString.GetConnectionString())
                ?? throw new InvalidOperationException(CB_Data.DapperDBWorker_GetDbConnection_CnxIsNull.ToFormatInvariant(DbUid.ToLitteralString()));

            try
            {
                LogTrace($"{nameof(GetDbConnection)} : Before {nameof(OpenConnectionWithRetryAsync)}");

                OpenConnectionWithRetry(dbCnx);

                _openedDbConnection = dbCnx;
                LogTrace($"{nameof(GetDbConnection)} : Created and opened new connection");

                _lastConnectionValidationUtc = null;

                LogTrace($"{nameof(GetDbConnection)} : END");

                return dbCnx;
            }
            catch
            {
                dbCnx?.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Synchronous counterpart of CheckDBAvailabilityAsync with the same once-per-worker rule.
        /// </summary>
        protected void CheckDBAvailability()
        {
            LogTrace($"{nameof(CheckDBAvailability)} : START");

            if (IsAvailable)
            {
                LogTrace($"{nameof(CheckDBAvailability)} : Already available");
                return;
            }

            LogTrace($"{nameof(CheckDBAvailability)} : Before {nameof(CheckAndCreateDatabase)}");

            bool result = CheckAndCreateDatabase(ConnectionString);

            LogTrace($"{nameof(CheckDBAvailability)} : After {nameof(CheckAndCreateDatabase)} => {{result}}", result);

            if (!result)
            {
                LogTrace($"{nameof(CheckDBAvailability)} : Database unavailable", result);

                throw new DatabaseNotAvailableException("La base de données [" + DatabaseName + "] n'est pas disponible sur le serveur.");
            }

            LogTrace($"{nameof(CheckDBAvailability)} : Database [{{DatabaseName}}] marked available", DatabaseName);

            IsAvailable = true;
        }

        /// <summary>
        /// Synchronous counterpart of CheckAndCreateDatabaseAsync with the same queue and timeout
        /// rules.
        /// </summary>
        protected virtual bool CheckAndCreateDatabase(IDbConnectionString cnxString)
        {
            FillCommandsAfterDbCreated();

            if (_dbCreateSqlQueue.Count > 0)
            {
                int nbSqlCommands = _dbCreateSqlQueue.Count;

                LogInformation("Exécution des commandes SQL après création de la base de données {DatabaseName} (Nb commandes SQL : {nbCommandes})",
                    DatabaseName, nbSqlCommands);

                bool result = ExecuteCommandsInTransaction<BaseQueryBulkCopyParams>(60, true, _dbCreateSqlQueue);

                LogInformation($"{nameof(CheckAndCreateDatabase)} : {nameof(ExecuteCommandsInTransaction)} => {{result}}", result);
                return result;
            }

            return true;
        }

        /// <summary>
        /// Same failure signal for the synchronous bulk path.
        /// </summary>
        protected virtual long InternalBulkCopy(BaseQueryBulkCopyParams bulkParams, TickProgress progress)
        {
            LogError("No synchronous 'BulkCopy' operation with query as source is implemented for this instance.");
            return -1;
        }

        protected virtual long InternalBulkCopy(BaseDataTableBulkCopyParams bulkParams, TickProgress progress)
        {
            LogError("No synchronous 'BulkCopy' operation with datatables as source is implemented for this instance.");
            return -1;
        }

        /// <summary>
        /// Same attempt counting and backoff as OpenConnectionWithRetryAsync. The delay blocks the
        /// calling thread and cannot be cancelled.
        /// </summary>
        protected void OpenConnectionWithRetry(IDbConnection dbCnx)
        {
            Exception? lastException = null;

            for (int attempt = 1; attempt <= MaxConnectionRetries; attempt++)
            {
                try
                {
                    OpenConnectionInternal(dbCnx);
                    OnConnectionOpened(dbCnx);
                    return;
                }
                catch (Exception ex)
                {
                    lastException = ex;
                    OnConnectionOpenFailed(dbCnx, ex, attempt, MaxConnectionRetries);

                    if (attempt >= MaxConnectionRetries)
                    {
                        throw;
                    }

                    TimeSpan delay = GetRetryDelay(attempt, BaseRetryDelay, ex);
                    Task.Delay(delay).GetAwaiter().GetResult();
                }
            }

            throw lastException!;
        }

        /// <summary>
        /// Provide specific provider logic to open connection.
        /// </summary>
        protected virtual void OpenConnectionInternal(IDbConnection dbCnx)
        {
            if (dbCnx is DbConnection conn)
            {
                conn.Open();
            }
            else
            {
                dbCnx.Open();
            }
        }

        /// <summary>
        /// Provide specific provider logic to execute validation command.
        /// </summary>
        protected virtual void ExecuteConnectionValidation(IDbCommand command)
        {
            if (command is DbCommand dbCommand)
            {
                _ = dbCommand.ExecuteScalar();
            }
            else
            {
                _ = command.ExecuteScalar();
            }
        }

        /// <summary>
        /// Called after a connection has been successfully opened.
        /// </summary>
        protected virtual void OnConnectionOpened(IDbConnection dbCnx)
        {
        }

        /// <summary>
        /// Called when an open operation fails before the next retry.
        /// </summary>
        protected virtual void OnConnectionOpenFailed(IDbConnection dbCnx, Exception exception, int attempt, int maxAttempts)
        {
        }

        /// <summary>
        /// Called when connection validation execution fails.
        /// </summary>
        protected virtual void OnConnectionValidationFailed(IDbConnection dbCnx, Exception exception)
        {
        }

        // Garantit l'ouverture de la connexion + exécute une commande de validation de connexion une fois par tour si le temps de la période de validation de la connexion est écoulée.
        protected void EnsureConnectionAlive(IDbConnection dbCnx)
        {
            // Synchronous counterpart with the same skip rules, interval and timestamp handling as
            // EnsureConnectionAliveAsync.
            ArgumentNullException.ThrowIfNull(dbCnx);

            // On ne valide pas une connexion détenue par une transaction
            if (IsTransactionRunning || HasExternalTransactionRunning)
            {
                return;
            }

            // On ne valide pas une connexion si désactivé
            if (!_enableConnectionValidation)
            {
                return;
            }

            try
            {
                if (dbCnx.State != ConnectionState.Open)
                {
                    OpenConnectionWithRetry(dbCnx);
                    LogDebug(CB_Data.DapperDBWorker_EnsureConnectionAlive_NotAlive.ToFormatInvariant(DbUid.ToLitteralString()));

                    return;
                }

                if (_lastConnectionValidationUtc.HasValue &&
                    DateTime.UtcNow - _lastConnectionValidationUtc.Value < ConnectionValidationInterval)
                {
                    return;
                }

                using (IDbCommand command = dbCnx.CreateCommand())
                {
                    command.CommandText = GetConnectionValidationCommand();
                    ExecuteConnectionValidation(command);
                    _lastConnectionValidationUtc = DateTime.UtcNow;
                }
            }
            catch (Exception ex)
            {
                OnConnectionValidationFailed(dbCnx, ex);
                throw;
            }
        }

        [CLSCompliant(false)]
        protected DataTable QueryAsDataTable(IDbConnection dbCnx, CommandDefinition cmd)
        {
            using DbCommand sqlCmd = CreateDbCommand(dbCnx, cmd);

            var res = new DataTable();
            using DbDataReader sqlRes = sqlCmd.ExecuteReader();
            res.Load(sqlRes);
            return res;
        }

        #endregion
        #endregion

        #region SQL Operations

        #region Execute

        /// <summary>
        /// Execute a command asynchronously.<br/>
        /// Uses &lt;DefaultBufferedQueryTimeout&gt; default timeout value.
        /// </summary>
        /// <param name="command"></param>
        /// <param name="cancellationToken"></param>
        /// <returns>Result of the execution</returns>
        /// <exception cref="InvalidOperationException">Occurs when command is invalid.</exception>
        [CLSCompliant(false)]
        public async Task<int> ExecuteAsync(CommandDefinition command, CancellationToken cancellationToken = default)
        {
            // The permission check runs before a connection is taken, so a rejected call opens
            // nothing.
            ThrowIfDapperOperationNotAllowed(command.CommandText);

            using EffectiveCommandContext commandContext = CreateEffectiveCommand(command, cancellationToken);
            CommandDefinition effectiveCommand = commandContext.Command;
            // The token inside the CommandDefinition drives connection opening and execution. The
            // separate cancellationToken parameter only reaches CreateEffectiveCommand.
            IDbConnection dbCnx = await GetDbConnectionAsync(effectiveCommand.CancellationToken);

            try
            {
                LogSql(effectiveCommand);

                return await SqlMapper.ExecuteAsync(dbCnx, effectiveCommand);
            }
            finally
            {
                FreeDbConnection(dbCnx);
            }
        }

        /// <summary>
        /// Execute a command asynchronously.<br/>
        /// Uses &lt;DefaultBufferedQueryTimeout&gt; default timeout value.
        /// </summary>
        /// <param name="command"></param>
        /// <param name="cancellationToken"></param>
        /// <returns>Result of the execution</returns>
        /// <exception cref="InvalidOperationException">Occurs when command is invalid.</exception>
        public async Task<int> ExecuteAsync(string sql, object param = null, CommandType? commandType = null, CancellationToken cancellationToken = default)
        {
            // Transaction is captured when the definition is built, so the command enlists in
            // whatever transaction is current. DefaultTimeOut is passed as the command timeout in
            // seconds.
            CommandDefinition command = new CommandDefinition(sql, param, transaction: Transaction, commandType: commandType, commandTimeout: DefaultTimeOut, cancellationToken: cancellationToken);

            return await ExecuteAsync(command, cancellationToken);
        }

        /// <summary>
        /// Execute a command that returns a resultset of 1 row and 1 column</br>
        /// Uses &lt;DefaultBufferedQueryTimeout&gt; default timeout value.
        /// </summary>
        /// <param name="command"></param>
        /// <param name="cancellationToken"></param>
        /// <returns>Result of the execution</returns>
        /// <exception cref="InvalidOperationException">Occurs when command is invalid.</exception>
        [CLSCompliant(false)]
        public async Task<object?> ExecuteScalarAsync(CommandDefinition command, CancellationToken cancellationToken = default)
        {
            ThrowIfSqlOperationNotAllowed(command.CommandText);

            using EffectiveCommandContext commandContext = CreateEffectiveCommand(command, cancellationToken);
            CommandDefinition effectiveCommand = commandContext.Command;
            IDbConnection dbCnx = await GetDbConnectionAsync(effectiveCommand.CancellationToken);

            try
            {
                LogSql(effectiveCommand);

                return await SqlMapper.ExecuteScalarAsync(dbCnx, effectiveCommand);
            }
            finally
            {
                FreeDbConnection(dbCnx);
            }
        }

        /// <summary>
        /// Execute a command that returns a resultset of 1 row and 1 column<br/>
        /// Uses &lt;DefaultBufferedQueryTimeout&gt; default timeout value.
        /// </summary>
        /// <param name="command"></param>
        /// <param name="cancellationToken"></param>
        /// <returns>Result of the execution</returns>
        /// <exception cref="InvalidOperationException">Occurs when command is invalid.</exception>
        public async Task<object?> ExecuteScalarAsync(string sql, object param = null, CommandType? commandType = null, CancellationToken cancellationToken = default)
        {
            CommandDefinition command = new CommandDefinition(sql, param, Transaction, DefaultTimeOut, commandType, cancellationToken: cancellationToken);

            return await ExecuteScalarAsync(command, cancellationToken);
        }

        /// <summary>
        /// Execute a command that returns a resultset of 1 row and 1 column<br/>
        /// Uses &lt;DefaultBufferedQueryTimeout&gt; default timeout value.
        /// </summary>
        /// <typeparam name="T">The expected return Type (end so that Convert.ChangeType can be used to convert scalar object to 'T' type)</typeparam>
        /// <param name="command"></param>
        /// <param name="cancellationToken"></param>
        [CLSCompliant(false)]
        public async Task<T?> ExecuteScalarAsync<T>(CommandDefinition command, CancellationToken cancellationToken = default)
        {
            ThrowIfSqlOperationNotAllowed(command.CommandText);

            using EffectiveCommandContext commandContext = CreateEffectiveCommand(command, cancellationToken);
            CommandDefinition effectiveCommand = commandContext.Command;
            IDbConnection dbCnx = await GetDbConnectionAsync(effectiveCommand.CancellationToken);

            try
            {
                LogSql(effectiveCommand);

                return await SqlMapper.ExecuteScalarAsync<T>(dbCnx, effectiveCommand);
            }
            finally
            {
                FreeDbConnection(dbCnx);
            }
        }

        /// <summary>
        /// Execute a command that returns a resultset of 1 row and 1 column<br/>
        /// Uses &lt;DefaultBufferedQueryTimeout&gt; default timeout value.
        /// </summary>
        /// <typeparam name="T">The expected return Type (end so that Convert.ChangeType can be used to convert scalar object to 'T' type)</typeparam>
        /// <param name="command"></param>
        /// <param name="cancellationToken"></param>
        public async Task<T?> ExecuteScalarAsync<T>(string sql, object param = null, CommandType? commandType = null, CancellationToken cancellationToken = default)
        {
            CommandDefinition command = new CommandDefinition(sql, param, Transaction, DefaultTimeOut, commandType, cancellationToken: cancellationToken);

            return await ExecuteScalarAsync<T>(command, cancellationToken);
        }

        /// <summary>
        /// Execute command asynchronously.<br/>
        /// Uses &lt;DefaultBufferedQueryTimeout&gt; default timeout value.
        /// </summary>
        /// <param name="command"></param>
        /// <param name="cancellationToken"></param>
        /// <exception cref="InvalidOperationException">Occurs when command is invalid.</exception>
        /// <returns>An <see cref="IDataReader" />.</returns>
        [CLSCompliant(false)]
        public async Task<IDataReader> ExecuteReaderAsync(CommandDefinition command, CancellationToken cancellationToken = default)
        {
            return await ExecuteReaderAsync(command, CommandBehavior.Default, cancellationToken);
        }

        /// <summary>
        /// Execute command asynchronously.<br/>
        /// Uses &lt;DefaultBufferedQueryTimeout&gt; default timeout value.
        /// </summary>
        /// <param name="command"></param>
        /// <param name="commandBehavior"></param>
        /// <param name="cancellationToken"></param>
        /// <exception cref="InvalidOperationException">Occurs when command is invalid.</exception>
        /// <returns>An <see cref="IDataReader" />.</returns>
        [CLSCompliant(false)]
        public async Task<IDataReader> ExecuteReaderAsync(CommandDefinition command, CommandBehavior commandBehavior, CancellationToken cancellationToken = default)
        {
            ThrowIfSqlOperationNotAllowed(command.CommandText);

            using EffectiveCommandContext commandContext = CreateEffectiveCommand(command, cancellationToken);
            CommandDefinition effectiveCommand = commandContext.Command;
            IDbConnection dbCnx = await GetDbConnectionAsync(effectiveCommand.CancellationToken);

            try
            {
                LogSql(effectiveCommand);

                // Outside a transaction or session CommandBehavior.CloseConnection is added, so
                // disposing the reader closes the connection. On success the connection is not
                // freed here and the caller must dispose the reader. Inside a transaction or
                // session the reader uses the shared connection, which stays open.
                IDataReader dr = await SqlMapper.ExecuteReaderAsync(dbCnx, effectiveCommand, IsTransactionRunning || IsSessionRunning ? commandBehavior : commandBehavior | CommandBehavior.CloseConnection);

                //Ne pas libérer la connexion à SQL Server quand le datareader est ouvert ou on obtient l'erreur suivante : Invalid attempt to call FieldCount when reader is closed.
                //Hors transaction et hors session, elle est fermée avec le datareader.

                return dr;
            }
            catch
            {
                // The connection is released here only when the reader could not be created.
                FreeDbConnection(dbCnx);
                throw;
            }
        }

        /// <summary>
        /// Execute command asynchronously.<br/>
        /// Uses &lt;DefaultBufferedQueryTimeout&gt; default timeout value.
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <exception cref="InvalidOperationException">Occurs when command is invalid.</exception>
        /// <returns>An <see cref="IDataReader" />.</returns>
        public async Task<IDataReader> ExecuteReaderAsync(string sql, object param = null, CommandType? commandType = null, CancellationToken cancellationToken = default)
        {
            CommandDefinition command = new CommandDefinition(sql, param, Transaction, DefaultTimeOut, commandType, cancellationToken: cancellationToken);

            return await ExecuteReaderAsync(command, cancellationToken);
        }

        /// <summary>
        /// Execute command and read the results as dynamic typed objects asynchronously.<br/>
        /// Uses &lt;DefaultBufferedQueryTimeout&gt; default timeout value.
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        /// <returns><see cref="object" />.</returns>
        [CLSCompliant(false)]
        public async Task<IEnumerable<dynamic>> QueryAsync(CommandDefinition command, CancellationToken cancellationToken = default)
        {
            ThrowIfSqlOperationNotAllowed(command.CommandText);

            using EffectiveCommandContext commandContext = CreateEffectiveCommand(command, cancellationToken);
            CommandDefinition effectiveCommand = commandContext.Command;
            IDbConnection dbCnx = await GetDbConnectionAsync(effectiveCommand.CancellationToken);

            try
            {
                LogSql(effectiveCommand);

                // With the default buffered flag, Dapper reads the full list before finally
                // releases the connection.
                return await SqlMapper.QueryAsync(dbCnx, effectiveCommand);
            }
            finally
            {
                FreeDbConnection(dbCnx);
            }
        }

        /// <summary>
        /// Execute command and read the results as dynamic typed objects asynchronously.<br/>
        /// Uses &lt;DefaultBufferedQueryTimeout&gt; default timeout value.
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        /// <returns><see cref="object" />.</returns>
        public async Task<IEnumerable<dynamic>> QueryAsync(string sql, object param = null, CommandType? commandType = null, CancellationToken cancellationToken = default)
        {
            CommandDefinition command = new CommandDefinition(sql, param, Transaction, DefaultTimeOut, commandType, cancellationToken: cancellationToken);

            return await QueryAsync(command, cancellationToken);
        }

        /// <summary>
        /// Execute a command that returns the first row of the resultset asynchronously.<br/>
        /// A sequence containing no elements will raise an exception.<br/>
        /// Uses &lt;DefaultBufferedQueryTimeout&gt; default timeout value.
        /// </summary>
        /// <param name="command"></param>
        /// <returns><see cref="object" />.</returns>
        /// <exception cref="InvalidOperationException">Occurs when command is invalid.</exception>
        [CLSCompliant(false)]
        public async Task<dynamic> QueryFirstAsync(CommandDefinition command, CancellationToken cancellationToken = default)
        {
            ThrowIfSqlOperationNotAllowed(command.CommandText);

            using EffectiveCommandContext commandContext = CreateEffectiveCommand(command, cancellationToken);
            CommandDefinition effectiveCommand = commandContext.Command;
            IDbConnection dbCnx = await GetDbConnectionAsync(effectiveCommand.CancellationToken);

            try
            {
                LogSql(effectiveCommand);

                return await SqlMapper.QueryFirstAsync(dbCnx, effectiveCommand);
            }
            finally
            {
                FreeDbConnection(dbCnx);
            }
        }

        /// <summary>
        /// Execute a command that returns the first row of the resultset asynchronously.<br/>
        /// A sequence containing no elements will raise an exception.<br/>
        /// Uses &lt;DefaultBufferedQueryTimeout&gt; default timeout value.
        /// </summary>
        /// <param name="command"></param>
        /// <returns><see cref="object" />.</returns>
        /// <exception cref="InvalidOperationException">Occurs when command is invalid.</exception>
        public async Task<dynamic> QueryFirstAsync(string sql, object param = null, CommandType? commandType = null, CancellationToken cancellationToken = default)
        {
            CommandDefinition command = new CommandDefinition(sql, param, Transaction, DefaultTimeOut, commandType, cancellationToken: cancellationToken);

            return await QueryFirstAsync(command, cancellationToken);
        }

        /// <summary>
        /// Execute a command that returns the first row of the resultset or a null object asynchronously.<br/>
        /// Uses &lt;DefaultBufferedQueryTimeout&gt; default timeout value.
        /// </summary>
        /// <param name="command"></param>
        /// <returns><see cref="object" />.</returns>
        [CLSCompliant(false)]
        public async Task<dynamic> QueryFirstOrDefaultAsync(CommandDefinition command, CancellationToken cancellationToken = default)
        {
            ThrowIfSqlOperationNotAllowed(command.CommandText);

            using EffectiveCommandContext commandContext = CreateEffectiveCommand(command, cancellationToken);
            CommandDefinition effectiveCommand = commandContext.Command;
            IDbConnection dbCnx = await GetDbConnectionAsync(effectiveCommand.CancellationToken);

            try
            {
                LogSql(effectiveCommand);

                return await SqlMapper.QueryFirstOrDefaultAsync(dbCnx, effectiveCommand);
            }
            finally
            {
                FreeDbConnection(dbCnx);
            }
        }

        /// <summary>
        /// Execute a command that returns the first row of the resultset or a null object asynchronously.<br/>
        /// Uses &lt;DefaultBufferedQueryTimeout&gt; default timeout value.
        /// </summary>
        /// <param name="command"></param>
        /// <returns><see cref="object" />.</returns>
        public async Task<dynamic> QueryFirstOrDefaultAsync(string sql, object param = null, CommandType? commandType = null, CancellationToken cancellationToken = default)
        {
            CommandDefinition command = new CommandDefinition(sql, param, Transaction, DefaultTimeOut, commandType, cancellationToken: cancellationToken);

            return await QueryFirstOrDefaultAsync(command, cancellationToken);
        }

        /// <summary>
        /// Execute a command that returns a single row of the resultset asynchronously.<br/>
        /// If there are zero elements or more than one elements, this method will raise an exception.<br/>
        /// Uses &lt;DefaultBufferedQueryTimeout&gt; default timeout value.
        /// </summary>
        /// <param name="command"></param>
        /// <returns><see cref="object" />.</returns>
        /// <exception cref="InvalidOperationException">Occurs when command is invalid.</exception>
        [CLSCompliant(false)]
        public async Task<dynamic> QuerySingleAsync(CommandDefinition command, CancellationToken cancellationToken = default)
        {
            ThrowIfSqlOperationNotAllowed(command.CommandText);

            using EffectiveCommandContext commandContext = CreateEffectiveCommand(command, cancellationToken);
            CommandDefinition effectiveCommand = commandContext.Command;
            IDbConnection dbCnx = await GetDbConnectionAsync(effectiveCommand.CancellationToken);

            try
            {
                LogSql(effectiveCommand);

                return await SqlMapper.QuerySingleAsync(dbCnx, effectiveCommand);
            }
            finally
            {
                FreeDbConnection(dbCnx);
            }
        }

        /// <summary>
        /// Execute a command that returns a single row of the resultset asynchronously.<br/>
        /// If there are zero elements or more than one elements, this method will raise an exception.<br/>
        /// Uses &lt;DefaultBufferedQueryTimeout&gt; default timeout value.
        /// </summary>
        /// <param name="command"></param>
        /// <returns><see cref="object" />.</returns>
        /// <exception cref="InvalidOperationException">Occurs when command is invalid.</exception>
        public async Task<dynamic> QuerySingleAsync(string sql, object param = null, CommandType? commandType = null, CancellationToken cancellationToken = default)
        {
            CommandDefinition command = new CommandDefinition(sql, param, Transaction, DefaultTimeOut, commandType, cancellationToken: cancellationToken);

            return await QuerySingleAsync(command, cancellationToken);
        }

        /// <summary>
        /// Execute a command that returns a single row of the resultset or a null object asynchronously.<br/>
        /// If there are more than one elements, this method will raise an exception.<br/>
        /// Uses &lt;DefaultBufferedQueryTimeout&gt; default timeout value.
        /// </summary>
        /// <param name="command"></param>
        /// <returns><see cref="object" />.</returns>
        [CLSCompliant(false)]
        public async Task<dynamic> QuerySingleOrDefaultAsync(CommandDefinition command, CancellationToken cancellationToken = default)
        {
            ThrowIfSqlOperationNotAllowed(command.CommandText);

            using EffectiveCommandContext commandContext = CreateEffectiveCommand(command, cancellationToken);
            CommandDefinition effectiveCommand = commandContext.Command;
            IDbConnection dbCnx = await GetDbConnectionAsync(effectiveCommand.CancellationToken);

            try
            {
                LogSql(effectiveCommand);

                return await SqlMapper.QuerySingleOrDefaultAsync(dbCnx, effectiveCommand);
            }
            finally
            {
                FreeDbConnection(dbCnx);
            }
        }

        /// <summary>
        /// Execute a command that returns a single row of the resultset or a null object asynchronously.<br/>
        /// If there are more than one elements, this method will raise an exception.<br/>
        /// Uses &lt;DefaultBufferedQueryTimeout&gt; default timeout value.
        /// </summary>
        /// <param name="command"></param>
        /// <returns><see cref="object" />.</returns>
        public async Task<dynamic> QuerySingleOrDefaultAsync(string sql, object param = null, CommandType? commandType = null, CancellationToken cancellationToken = default)
        {
            CommandDefinition command = new CommandDefinition(sql, param, Transaction, DefaultTimeOut, commandType, cancellationToken: cancellationToken);

            return await QuerySingleOrDefaultAsync(command, cancellationToken);
        }

        /// <summary>
        /// Execute command and read the results as 'T' typed objects asynchronously.<br/>
        /// Uses &lt;DefaultBufferedQueryTimeout&gt; default timeout value.
        /// </summary>
        public async Task<IEnumerable<T>> QueryAsync<T>(string sql, object param = null, CommandType? commandType = null, CancellationToken cancellationToken = default)
        {
            CommandDefinition command = new CommandDefinition(sql, param, Transaction, DefaultTimeOut, commandType, cancellationToken: cancellationToken);

            return await QueryAsync<T>(command, cancellationToken);
        }

        /// <summary>
        /// Execute command and read the results as 'T' typed objects asynchronously.<br/>
        /// Uses &lt;DefaultBufferedQueryTimeout&gt; default timeout value.
        /// </summary>
        [CLSCompliant(false)]
        public async Task<IEnumerable<T>> QueryAsync<T>(CommandDefinition command, CancellationToken cancellationToken = default)
        {
            ThrowIfSqlOperationNotAllowed(command.CommandText);

            using EffectiveCommandContext commandContext = CreateEffectiveCommand(command, cancellationToken);
            CommandDefinition effectiveCommand = commandContext.Command;
            IDbConnection dbCnx = await GetDbConnectionAsync(effectiveCommand.CancellationToken);

            try
            {
                LogSql(effectiveCommand);

                return await SqlMapper.QueryAsync<T>(dbCnx, effectiveCommand);
            }
            finally
            {
                FreeDbConnection(dbCnx);
            }
        }

        /// <summary>
        /// Execute a command that returns the first row of the resultset as a 'T' typed object asynchronously.<br/>
        /// A sequence containing no elements will raise an exception.
        /// </summary>
        public async Task<T> QueryFirstAsync<T>(string sql, object param = null, CommandType? commandType = null, CancellationToken cancellationToken = default)
        {
            CommandDefinition command = new CommandDefinition(sql, param, Transaction, DefaultTimeOut, commandType, cancellationToken: cancellationToken);

            return await QueryFirstAsync<T>(command, cancellationToken);
        }

        /// <summary>
        /// Execute a command that returns the first row of the resultset as a 'T' typed object asynchronously.<br/>
        /// A sequence containing no elements will raise an exception.
        /// </summary>
        [CLSCompliant(false)]
        public async Task<T> QueryFirstAsync<T>(CommandDefinition command, CancellationToken cancellationToken = default)
        {
            ThrowIfSqlOperationNotAllowed(command.CommandText);

            using EffectiveCommandContext commandContext = CreateEffectiveCommand(command, cancellationToken);
            CommandDefinition effectiveCommand = commandContext.Command;
            IDbConnection dbCnx = await GetDbConnectionAsync(effectiveCommand.CancellationToken);

            try
            {
                LogSql(effectiveCommand);

                return await SqlMapper.QueryFirstAsync<T>(dbCnx, effectiveCommand);
            }
            finally
            {
                FreeDbConnection(dbCnx);
            }
        }

        /// <summary>
        /// Execute a command that returns the first row of the resultset as a 'T' typed object or a default value asynchronously.
        /// </summary>
        public async Task<T?> QueryFirstOrDefaultAsync<T>(string sql, object param = null, CommandType? commandType = null, CancellationToken cancellationToken = default)
        {
            CommandDefinition command = new CommandDefinition(sql, param, Transaction, DefaultTimeOut, commandType, cancellationToken: cancellationToken);

            return await QueryFirstOrDefaultAsync<T>(command, cancellationToken);
        }

        /// <summary>
        /// Execute a command that returns the first row of the resultset as a 'T' typed object or a default value asynchronously.
        /// </summary>
        [CLSCompliant(false)]
        public async Task<T?> QueryFirstOrDefaultAsync<T>(CommandDefinition command, CancellationToken cancellationToken = default)
        {
            ThrowIfSqlOperationNotAllowed(command.CommandText);

            using EffectiveCommandContext commandContext = CreateEffectiveCommand(command, cancellationToken);
            CommandDefinition effectiveCommand = commandContext.Command;
            IDbConnection dbCnx = await GetDbConnectionAsync(effectiveCommand.CancellationToken);

            try
            {
                LogSql(effectiveCommand);

                return await SqlMapper.QueryFirstOrDefaultAsync<T>(dbCnx, effectiveCommand);
            }
            finally
            {
                FreeDbConnection(dbCnx);
            }
        }

        /// <summary>
        /// Execute a command that returns a single row of the resultset as a 'T' typed object asynchronously.<br/>
        /// If there are zero elements or more than one elements, this method will raise an exception.
        /// </summary>
        public async Task<T> QuerySingleAsync<T>(string sql, object param = null, CommandType? commandType = null, CancellationToken cancellationToken = default)
        {
            CommandDefinition command = new CommandDefinition(sql, param, Transaction, DefaultTimeOut, commandType, cancellationToken: cancellationToken);

            return await QuerySingleAsync<T>(command, cancellationToken);
        }

        /// <summary>
        /// Execute a command that returns a single row of the resultset as a 'T' typed object asynchronously.<br/>
        /// If there are zero elements or more than one elements, this method will raise an exception.
        /// </summary>
        [CLSCompliant(false)]
        public async Task<T> QuerySingleAsync<T>(CommandDefinition command, CancellationToken cancellationToken = default)
        {
            ThrowIfSqlOperationNotAllowed(command.CommandText);

            using EffectiveCommandContext commandContext = CreateEffectiveCommand(command, cancellationToken);
            CommandDefinition effectiveCommand = commandContext.Command;
            IDbConnection dbCnx = await GetDbConnectionAsync(effectiveCommand.CancellationToken);

            try
            {
                LogSql(effectiveCommand);

                return await SqlMapper.QuerySingleAsync<T>(dbCnx, effectiveCommand);
            }
            finally
            {
                FreeDbConnection(dbCnx);
            }
        }

        /// <summary>
        /// Execute a command that returns a single row of the resultset as a 'T' typed object or a default value asynchronously.<br/>
        /// If there are more than one elements, this method will raise an exception.
        /// </summary>
        public async Task<T?> QuerySingleOrDefaultAsync<T>(string sql, object param = null, CommandType? commandType = null, CancellationToken cancellationToken = default)
        {
            CommandDefinition command = new CommandDefinition(sql, param, Transaction, DefaultTimeOut, commandType, cancellationToken: cancellationToken);

            return await QuerySingleOrDefaultAsync<T>(command, cancellationToken);
        }

        /// <summary>
        /// Execute a command that returns a single row of the resultset as a 'T' typed object or a default value asynchronously.<br/>
        /// If there are more than one elements, this method will raise an exception.
        /// </summary>
        [CLSCompliant(false)]
        public async Task<T?> QuerySingleOrDefaultAsync<T>(CommandDefinition command, CancellationToken cancellationToken = default)
        {
            ThrowIfSqlOperationNotAllowed(command.CommandText);

            using EffectiveCommandContext commandContext = CreateEffectiveCommand(command, cancellationToken);
            CommandDefinition effectiveCommand = commandContext.Command;
            IDbConnection dbCnx = await GetDbConnectionAsync(effectiveCommand.CancellationToken);

            try
            {
                LogSql(effectiveCommand);

                return await SqlMapper.QuerySingleOrDefaultAsync<T>(dbCnx, effectiveCommand);
            }
            finally
            {
                FreeDbConnection(dbCnx);
            }
        }

        /// <summary>
        /// Execute command and read the results as objects of the given type asynchronously.
        /// </summary>
        public async Task<IEnumerable<object>> QueryAsync(Type type, string sql, object param = null, CommandType? commandType = null, CancellationToken cancellationToken = default)
        {
            CommandDefinition command = new CommandDefinition(sql, param, Transaction, DefaultTimeOut, commandType, cancellationToken: cancellationToken);

            return await QueryAsync(type, command, cancellationToken);
        }

        /// <summary>
        /// Execute command and read the results as objects of the given type asynchronously.
        /// </summary>
        [CLSCompliant(false)]
        public async Task<IEnumerable<object>> QueryAsync(Type type, CommandDefinition command, CancellationToken cancellationToken = default)
        {
            ThrowIfSqlOperationNotAllowed(command.CommandText);

            using EffectiveCommandContext commandContext = CreateEffectiveCommand(command, cancellationToken);
            CommandDefinition effectiveCommand = commandContext.Command;
            IDbConnection dbCnx = await GetDbConnectionAsync(effectiveCommand.CancellationToken);

            try
            {
                LogSql(effectiveCommand);

                return await SqlMapper.QueryAsync(dbCnx, type, effectiveCommand);
            }
            finally
            {
                FreeDbConnection(dbCnx);
            }
        }

        /// <summary>
        /// Execute a command that returns the first row of the resultset as an object of the given type asynchronously.
        /// </summary>
        public async Task<object> QueryFirstAsync(Type type, string sql, object param = null, CommandType? commandType = null, CancellationToken cancellationToken = default)
        {
            CommandDefinition command = new CommandDefinition(sql, param, Transaction, DefaultTimeOut, commandType, cancellationToken: cancellationToken);

            return await QueryFirstAsync(type, command, cancellationToken);
        }

        /// <summary>
        /// Execute a command that returns the first row of the resultset as an object of the given type asynchronously.
        /// </summary>
        [CLSCompliant(false)]
        public async Task<object> QueryFirstAsync(Type type, CommandDefinition command, CancellationToken cancellationToken = default)
        {
            ThrowIfSqlOperationNotAllowed(command.CommandText);

            using EffectiveCommandContext commandContext = CreateEffectiveCommand(command, cancellationToken);
            CommandDefinition effectiveCommand = commandContext.Command;
            IDbConnection dbCnx = await GetDbConnectionAsync(effectiveCommand.CancellationToken);

            try
            {
                LogSql(effectiveCommand);

                return await SqlMapper.QueryFirstAsync(dbCnx, type, effectiveCommand);
            }
            finally
            {
                FreeDbConnection(dbCnx);
            }
        }

        /// <summary>
        /// Execute a command that returns the first row of the resultset as an object of the given type or a null object asynchronously.
        /// </summary>
        public async Task<object?> QueryFirstOrDefaultAsync(Type type, string sql, object param = null, CommandType? commandType = null, CancellationToken cancellationToken = default)
        {
            CommandDefinition command = new CommandDefinition(sql, param, Transaction, DefaultTimeOut, commandType, cancellationToken: cancellationToken);

            return await QueryFirstOrDefaultAsync(type, command, cancellationToken);
        }

        /// <summary>
        /// Execute a command that returns the first row of the resultset as an object of the given type or a null object asynchronously.
        /// </summary>
        [CLSCompliant(false)]
        public async Task<object?> QueryFirstOrDefaultAsync(Type type, CommandDefinition command, CancellationToken cancellationToken = default)
        {
            ThrowIfSqlOperationNotAllowed(command.CommandText);

            using EffectiveCommandContext commandContext = CreateEffectiveCommand(command, cancellationToken);
            CommandDefinition effectiveCommand = commandContext.Command;
            IDbConnection dbCnx = await GetDbConnectionAsync(effectiveCommand.CancellationToken);

            try
            {
                LogSql(effectiveCommand);

                return await SqlMapper.QueryFirstOrDefaultAsync(dbCnx, type, effectiveCommand);
            }
            finally
            {
                FreeDbConnection(dbCnx);
            }
        }

        /// <summary>
        /// Execute a command that returns a single row of the resultset as an object of the given type asynchronously.
        /// </summary>
        public async Task<object> QuerySingleAsync(Type type, string sql, object param = null, CommandType? commandType = null, CancellationToken cancellationToken = default)
        {
            CommandDefinition command = new CommandDefinition(sql, param, Transaction, DefaultTimeOut, commandType, cancellationToken: cancellationToken);

            return await QuerySingleAsync(type, command, cancellationToken);
        }

        /// <summary>
        /// Execute a command that returns a single row of the resultset as an object of the given type asynchronously.
        /// </summary>
        [CLSCompliant(false)]
        public async Task<object> QuerySingleAsync(Type type, CommandDefinition command, CancellationToken cancellationToken = default)
        {
            ThrowIfSqlOperationNotAllowed(command.CommandText);

            using EffectiveCommandContext commandContext = CreateEffectiveCommand(command, cancellationToken);
            CommandDefinition effectiveCommand = commandContext.Command;
            IDbConnection dbCnx = await GetDbConnectionAsync(effectiveCommand.CancellationToken);

            try
            {
                LogSql(effectiveCommand);

                return await SqlMapper.QuerySingleAsync(dbCnx, type, effectiveCommand);
            }
            finally
            {
                FreeDbConnection(dbCnx);
            }
        }

        /// <summary>
        /// Execute a command that returns a single row of the resultset as an object of the given type or a null object asynchronously.
        /// </summary>
        public async Task<object?> QuerySingleOrDefaultAsync(Type type, string sql, object param = null, CommandType? commandType = null, CancellationToken cancellationToken = default)
        {
            CommandDefinition command = new CommandDefinition(sql, param, Transaction, DefaultTimeOut, commandType, cancellationToken: cancellationToken);

            return await QuerySingleOrDefaultAsync(type, command, cancellationToken);
        }

        /// <summary>
        /// Execute a command that returns a single row of the resultset as an object of the given type or a null object asynchronously.
        /// </summary>
        [CLSCompliant(false)]
        public async Task<object?> QuerySingleOrDefaultAsync(Type type, CommandDefinition command, CancellationToken cancellationToken = default)
        {
            ThrowIfSqlOperationNotAllowed(command.CommandText);

            using EffectiveCommandContext commandContext = CreateEffectiveCommand(command, cancellationToken);
            CommandDefinition effectiveCommand = commandContext.Command;
            IDbConnection dbCnx = await GetDbConnectionAsync(effectiveCommand.CancellationToken);

            try
            {
                LogSql(effectiveCommand);

                return await SqlMapper.QuerySingleOrDefaultAsync(dbCnx, type, effectiveCommand);
            }
            finally
            {
                FreeDbConnection(dbCnx);
            }
        }

        /// <summary>
        /// Execute a command that returns multiple types from the resultset asynchronously.<br/>
        /// Uses &lt;DefaultBufferedQueryTimeout&gt; default timeout value.
        /// </summary>
        /// <param name="readMultiple">Method provided by mapper to deserialize result.</param>
        /// <param name="command"></param>
        /// <returns><see cref="object" />.</returns>
        /// <exception cref="InvalidOperationException">Occurs when command is invalid.</exception>
        [CLSCompliant(false)]
        public async Task<object?> QueryMultipleAsync(Func<SqlMapper.GridReader, object> readMultiple, CommandDefinition command, CancellationToken cancellationToken = default)
        {
            ThrowIfSqlOperationNotAllowed(command.CommandText);

            using EffectiveCommandContext commandContext = CreateEffectiveCommand(command, cancellationToken);
            CommandDefinition effectiveCommand = commandContext.Command;
            IDbConnection dbCnx = await GetDbConnectionAsync(effectiveCommand.CancellationToken);

            try
            {
                LogSql(effectiveCommand);

                using SqlMapper.GridReader dr = await SqlMapper.QueryMultipleAsync(dbCnx, effectiveCommand);

                // readMultiple must read every grid it needs before returning. The GridReader is
                // disposed at the end of the try block, and then the connection is released.
                return readMultiple(dr);
            }
            finally
            {
                FreeDbConnection(dbCnx);
            }
        }

        /// <summary>
        /// Execute a command that returns multiple types from the resultset asynchronously.<br/>
        /// Uses &lt;DefaultBufferedQueryTimeout&gt; default timeout value.
        /// </summary>
        /// <param name="readMultiple">Method provided by mapper to deserialize result.</param>
        /// <returns><see cref="object" />.</returns>
        [CLSCompliant(false)]
        public async Task<object?> QueryMultipleAsync(Func<SqlMapper.GridReader, object> readMultiple, string sql, object param = null, CommandType? commandType = null, CancellationToken cancellationToken = default)
        {
            CommandDefinition command = new CommandDefinition(sql, param, Transaction, DefaultTimeOut, commandType, cancellationToken: cancellationToken);

            return await QueryMultipleAsync(readMultiple, command, cancellationToken);
        }

        /// <summary>
        /// Bulk copy to table specified asynchronously.<br/>
        /// Uses &lt;DefaultBufferedQueryTimeout&gt; default timeout value.
        /// </summary>
        /// <param name="bulkParams"></param>
        /// <returns>Number of affected rows.</returns>
        public async Task<long> BulkCopyAsync(BaseQueryBulkCopyParams bulkParams, CancellationToken cancellationToken = default)
        {
            return await BulkCopyAsync(bulkParams, null, cancellationToken);
        }

        /// <summary>
        /// Bulk copy to table specified asynchronously.<br/>
        /// Uses &lt;DefaultBufferedQueryTimeout&gt; default timeout value.
        /// </summary>
        /// <param name="bulkParams"></param>
        /// <returns>Number of affected rows.</returns>
        public async Task<long> BulkCopyAsync(BaseQueryBulkCopyParams bulkParams, TickProgress progress, CancellationToken cancellationToken = default)
        {
            LogInformation("Démarrage d'une opération BulkCopyAsync().");
            long lRes = await InternalBulkCopyAsync(bulkParams, progress, cancellationToken);

            // Any negative count is normalised to -1. Zero rows copied counts as success.
            if (lRes < 0)
            {
                LogError("L'opération BulkCopyAsync() a échoué.");
                return -1;
            }

            LogInformation("L'opération BulkCopyAsync() s'est terminée avec succès et a permis la copie de {iNbRecords} enregistrements.", lRes);
            return lRes;
        }

        /// <summary>
        /// Bulk copy to table specified asynchronously.<br/>
        /// Uses &lt;DefaultBufferedQueryTimeout&gt; default timeout value.
        /// </summary>
        /// <param name="bulkParams"></param>
        /// <returns>Number of affected rows.</returns>
        public async Task<long> BulkCopyAsync(BaseDataTableBulkCopyParams bulkParams, CancellationToken cancellationToken = default)
        {
            return await BulkCopyAsync(bulkParams, null, cancellationToken);
        }

        /// <summary>
        /// Bulk copy to table specified asynchronously.<br/>
        /// Uses &lt;DefaultBufferedQueryTimeout&gt; default timeout value.
        /// </summary>
        /// <param name="bulkParams"></param>
        /// <returns>Number of affected rows.</returns>
        public async Task<long> BulkCopyAsync(BaseDataTableBulkCopyParams bulkParams, TickProgress progress, CancellationToken cancellationToken = default)
        {
            LogInformation("Démarrage d'une opération BulkCopyAsync().");
            long lRes = await InternalBulkCopyAsync(bulkParams, progress, cancellationToken);

            if (lRes < 0)
            {
                LogError("L'opération BulkCopyAsync() a échoué.");
                return -1;
            }

            LogInformation("L'opération BulkCopyAsync() s'est terminée avec succès et a permis la copie de {iNbRecords} enregistrements.", lRes);
            return lRes;
        }

        /// <summary>
        /// Get an empty data table from table specified asynchronously.
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="cancellationToken"></param>
        /// <returns>Empty data table from table specified</returns>
        /// <exception cref="NotSupportedException">Overring class does no implement abstract method CreateDbCommand()</exception>
        /// <exception cref="InvalidOperationException">Occurs when command is invalid.</exception>
        public async Task<DataTable> GetEmptyDataTableFromAsync(string tableName, CancellationToken cancellationToken = default)
        {
            // WHERE 0=1 returns no rows but the column schema, which DataTable.Load turns into
            // columns. tableName is concatenated as given, so it must already be a valid
            // identifier, quoted where the engine needs it.
            CommandDefinition command = new CommandDefinition("SELECT * FROM " + tableName + " WHERE 0=1;", null, Transaction, DefaultTimeOut, CommandType.Text, cancellationToken: cancellationToken);
            using EffectiveCommandContext commandContext = CreateEffectiveCommand(command, cancellationToken);
            CommandDefinition effectiveCommand = commandContext.Command;
            IDbConnection dbCnx = await GetDbConnectionAsync(cancellationToken);

            try
            {
                LogSql(effectiveCommand);

                //QueryAsDataTableAsync doesn't read anyting from source table due to bad SQL WHERE clause.
                return await QueryAsDataTableAsync(dbCnx, effectiveCommand);
            }
            finally
            {
                FreeDbConnection(dbCnx);
            }
        }

        #endregion
        #region ExecuteAsDataTable

        /// <summary>
        /// Execute command that returns DataTable asynchronously.<br/>
        /// Uses &lt;DefaultBufferedQueryTimeout&gt; default timeout value.
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="param"></param>
        /// <param name="commandType"></param>
        /// <returns></returns>
        /// <exception cref="NotSupportedException">Overring class does no implement abstract method CreateDbCommand()</exception>
        /// <exception cref="InvalidOperationException">Occurs when command is invalid.</exception>
        public async Task<DataTable> GetDataTableAsync(string sql, object param = null, CommandType? commandType = null, CancellationToken cancellationToken = default)
        {
            CommandDefinition command = new CommandDefinition(sql, param, Transaction, DefaultTimeOut, commandType, cancellationToken: cancellationToken);
            using EffectiveCommandContext commandContext = CreateEffectiveCommand(command, cancellationToken);
            CommandDefinition effectiveCommand = commandContext.Command;
            IDbConnection dbCnx = await GetDbConnectionAsync(cancellationToken);

            try
            {
                LogSql(effectiveCommand);

                return await QueryAsDataTableAsync(dbCnx, effectiveCommand);
            }
            finally
            {
                FreeDbConnection(dbCnx);
            }
        }

        #endregion        
        #region Execute

        /// <summary>
        /// Execute a command.<br/>
        /// Uses &lt;DefaultBufferedQueryTimeout&gt; default timeout value.
        /// </summary>
        /// <param name="command"></param>
        /// <returns>Result of the execution</returns>
        /// <exception cref="InvalidOperationException">Occurs when command is invalid.</exception>
        [CLSCompliant(false)]
        public int Execute(CommandDefinition command)
        {
            // A select-only worker always rejects Execute, even for a SELECT.
            ThrowIfDapperOperationNotAllowed(command.CommandText);

            using EffectiveCommandContext commandContext = CreateEffectiveCommand(command);
            CommandDefinition effectiveCommand = commandContext.Command;
            // The synchronous API blocks on the asynchronous connection path, retry delays
            // included, so CreateDbConnectionAsync serves it as well.
            IDbConnection dbCnx = GetDbConnectionAsync().GetAwaiter().GetResult();

            try
            {
                LogSql(effectiveCommand);

                return SqlMapper.Execute(dbCnx, effectiveCommand);
            }
            finally
            {
                FreeDbConnection(dbCnx);
            }
        }

        /// <summary>
        /// Execute a command.<br/>
        /// Uses &lt;DefaultBufferedQueryTimeout&gt; default timeout value.
        /// </summary>
        /// <param name="command"></param>
        /// <returns>Result of the execution</returns>
        /// <exception cref="InvalidOperationException">Occurs when command is invalid.</exception>
        public int Execute(string sql, object param = null, CommandType? commandType = null)
        {
            CommandDefinition command = new CommandDefinition(sql, param, Transaction, DefaultTimeOut, commandType);

            return Execute(command);
        }

        /// <summary>
        /// Execute a command that returns a resultset of 1 row and 1 column</br>
        /// Uses &lt;DefaultBufferedQueryTimeout&gt; default timeout value.
        /// </summary>
        /// <param name="command"></param>
        /// <returns>Result of the execution</returns>
        /// <exception cref="InvalidOperationException">Occurs when command is invalid.</exception>
        [CLSCompliant(false)]
        public object? ExecuteScalar(CommandDefinition command)
        {
            ThrowIfSqlOperationNotAllowed(command.CommandText);

            using EffectiveCommandContext commandContext = CreateEffectiveCommand(command);
            CommandDefinition effectiveCommand = commandContext.Command;
            IDbConnection dbCnx = GetDbConnectionAsync().GetAwaiter().GetResult();

            try
            {
                LogSql(effectiveCommand);

                return SqlMapper.ExecuteScalar(dbCnx, effectiveCommand);
            }
            finally
            {
                FreeDbConnection(dbCnx);
            }
        }

        /// <summary>
        /// Execute a command that returns a resultset of 1 row and 1 column<br/>
        /// Uses &lt;DefaultBufferedQueryTimeout&gt; default timeout value.
        /// </summary>
        /// <param name="command"></param>
        /// <returns>Result of the execution</returns>
        /// <exception cref="InvalidOperationException">Occurs when command is invalid.</exception>
        public object? ExecuteScalar(string sql, object param = null, CommandType? commandType = null)
        {
            CommandDefinition command = new CommandDefinition(sql, param, Transaction, DefaultTimeOut, commandType);

            return ExecuteScalar(command);
        }

        /// <summary>
        /// Execute a command that returns a resultset of 1 row and 1 column<br/>
        /// Uses &lt;DefaultBufferedQueryTimeout&gt; default timeout value.
        /// </summary>
        /// <typeparam name="T">The expected return Type (end so that Convert.ChangeType can be used to convert scalar object to 'T' type)</typeparam>
        /// <param name="command"></param>
        [CLSCompliant(false)]
        public T? ExecuteScalar<T>(CommandDefinition command)
        {
            ThrowIfSqlOperationNotAllowed(command.CommandText);

            using EffectiveCommandContext commandContext = CreateEffectiveCommand(command);
            CommandDefinition effectiveCommand = commandContext.Command;
            IDbConnection dbCnx = GetDbConnectionAsync().GetAwaiter().GetResult();

            try
            {
                LogSql(effectiveCommand);

                return SqlMapper.ExecuteScalar<T>(dbCnx, effectiveCommand);
            }
            finally
            {
                FreeDbConnection(dbCnx);
            }
        }

        /// <summary>
        /// Execute a command that returns a resultset of 1 row and 1 column<br/>
        /// Uses &lt;DefaultBufferedQueryTimeout&gt; default timeout value.
        /// </summary>
        /// <typeparam name="T">The expected return Type (end so that Convert.ChangeType can be used to convert scalar object to 'T' type)</typeparam>
        /// <param name="command"></param>
        public T? ExecuteScalar<T>(string sql, object param = null, CommandType? commandType = null)
        {
            CommandDefinition command = new CommandDefinition(sql, param, Transaction, DefaultTimeOut, commandType);

            return ExecuteScalar<T>(command);
        }

        /// <summary>
        /// Execute command.<br/>
        /// Uses &lt;DefaultBufferedQueryTimeout&gt; default timeout value.
        /// </summary>
        /// <param name="command"></param>
        /// <exception cref="InvalidOperationException">Occurs when command is invalid.</exception>
        /// <returns>An <see cref="IDataReader" />.</returns>
        [CLSCompliant(false)]
        public IDataReader ExecuteReader(CommandDefinition command)
        {
            return ExecuteReader(command, CommandBehavior.Default);
        }

        /// <summary>
        /// Execute command.<br/>
        /// Uses &lt;DefaultBufferedQueryTimeout&gt; default timeout value.
        /// </summary>
        /// <param name="command"></param>
        /// <param name="commandBehavior"></param>
        /// <exception cref="InvalidOperationException">Occurs when command is invalid.</exception>
        /// <returns>An <see cref="IDataReader" />.</returns>
        [CLSCompliant(false)]
        public IDataReader ExecuteReader(CommandDefinition command, CommandBehavior commandBehavior)
        {
            ThrowIfSqlOperationNotAllowed(command.CommandText);

            using EffectiveCommandContext commandContext = CreateEffectiveCommand(command);
            CommandDefinition effectiveCommand = commandContext.Command;
            IDbConnection dbCnx = GetDbConnectionAsync().GetAwaiter().GetResult();

            try
            {
                LogSql(effectiveCommand);

                // Same connection rules as ExecuteReaderAsync: CloseConnection is added only
                // outside a transaction or session, and the caller disposes the reader.
                IDataReader dr = SqlMapper.ExecuteReader(dbCnx, effectiveCommand, IsTransactionRunning || IsSessionRunning ? commandBehavior : commandBehavior | CommandBehavior.CloseConnection);

                //Ne pas libérer la connexion à SQL Server quand le datareader est ouvert ou on obtient l'erreur suivante : Invalid attempt to call FieldCount when reader is closed.
                //Hors transaction et hors session, elle est fermée avec le datareader.

                return dr;
            }
            catch
            {
                FreeDbConnection(dbCnx);
                throw;
            }
        }

        /// <summary>
        /// Execute command.<br/>
        /// Uses &lt;DefaultBufferedQueryTimeout&gt; default timeout value.
        /// </summary>
        /// <exception cref="InvalidOperationException">Occurs when command is invalid.</exception>
        /// <returns>An <see cref="IDataReader" />.</returns>
        public IDataReader ExecuteReader(string sql, object param = null, CommandType? commandType = null)
        {
            CommandDefinition command = new CommandDefinition(sql, param, Transaction, DefaultTimeOut, commandType);

            return ExecuteReader(command);
        }

        /// <summary>
        /// Execute command and read the results as dynamic typed objects.<br/>
        /// Uses &lt;DefaultBufferedQueryTimeout&gt; default timeout value.
        /// </summary>
        /// <param name="command"></param>
        /// <returns><see cref="object" />.</returns>
        [CLSCompliant(false)]
        public IEnumerable<dynamic> Query(CommandDefinition command)
        {
            // Results must be buffered, because the connection is freed in finally before the
            // caller enumerates them. Definitions built by the string overloads use Dapper's
            // default CommandFlags.Buffered.
            ThrowIfSqlOperationNotAllowed(command.CommandText);

            using EffectiveCommandContext commandContext = CreateEffectiveCommand(command);
            CommandDefinition effectiveCommand = commandContext.Command;
            IDbConnection dbCnx = GetDbConnectionAsync().GetAwaiter().GetResult();

            try
            {
                LogSql(effectiveCommand);

                // Only text, parameters, transaction, buffering, timeout and command type are
                // carried over; the definition's cancellation token and other flags are not.
                return SqlMapper.Query(dbCnx, effectiveCommand.CommandText, effectiveCommand.Parameters, effectiveCommand.Transaction, effectiveCommand.Buffered, effectiveCommand.CommandTimeout, effectiveCommand.CommandType);
            }
            finally
            {
                FreeDbConnection(dbCnx);
            }
        }

        /// <summary>
        /// Execute command and read the results as dynamic typed objects.<br/>
        /// Uses &lt;DefaultBufferedQueryTimeout&gt; default timeout value.
        /// </summary>
        /// <param name="command"></param>
        /// <returns><see cref="object" />.</returns>
        public IEnumerable<dynamic> Query(string sql, object param = null, CommandType? commandType = null)
        {
            CommandDefinition command = new CommandDefinition(sql, param, Transaction, DefaultTimeOut, commandType);

            return Query(command);
        }

        /// <summary>
        /// Execute a command that returns the first row of the resultset.<br/>
        /// A sequence containing no elements will raise an exception.<br/>
        /// Uses &lt;DefaultBufferedQueryTimeout&gt; default timeout value.
        /// </summary>
        /// <param name="command"></param>
        /// <returns><see cref="object" />.</returns>
        /// <exception cref="InvalidOperationException">Occurs when command is invalid.</exception>
        [CLSCompliant(false)]
        public dynamic QueryFirst(CommandDefinition command)
        {
            ThrowIfSqlOperationNotAllowed(command.CommandText);

            using EffectiveCommandContext commandContext = CreateEffectiveCommand(command);
            CommandDefinition effectiveCommand = commandContext.Command;
            IDbConnection dbCnx = GetDbConnectionAsync().GetAwaiter().GetResult();

            try
            {
                LogSql(effectiveCommand);

                return SqlMapper.QueryFirst(dbCnx, effectiveCommand.CommandText, effectiveCommand.Parameters, effectiveCommand.Transaction, effectiveCommand.CommandTimeout, effectiveCommand.CommandType);
            }
            finally
            {
                FreeDbConnection(dbCnx);
            }
        }

        /// <summary>
        /// Execute a command that returns the first row of the resultset.<br/>
        /// A sequence containing no elements will raise an exception.<br/>
        /// Uses &lt;DefaultBufferedQueryTimeout&gt; default timeout value.
        /// </summary>
        /// <param name="command"></param>
        /// <returns><see cref="object" />.</returns>
        /// <exception cref="InvalidOperationException">Occurs when command is invalid.</exception>
        public dynamic QueryFirst(string sql, object param = null, CommandType? commandType = null)
        {
            CommandDefinition command = new CommandDefinition(sql, param, Transaction, DefaultTimeOut, commandType);

            return QueryFirst(command);
        }

        /// <summary>
        /// Execute a command that returns the first row of the resultset or a null object.<br/>
        /// Uses &lt;DefaultBufferedQueryTimeout&gt; default timeout value.
        /// </summary>
        /// <param name="command"></param>
        /// <returns><see cref="object" />.</returns>
        [CLSCompliant(false)]
        public dynamic QueryFirstOrDefault(CommandDefinition command)
        {
            ThrowIfSqlOperationNotAllowed(command.CommandText);

            using EffectiveCommandContext commandContext = CreateEffectiveCommand(command);
            CommandDefinition effectiveCommand = commandContext.Command;
            IDbConnection dbCnx = GetDbConnectionAsync().GetAwaiter().GetResult();

            try
            {
                LogSql(effectiveCommand);

                return SqlMapper.QueryFirstOrDefault(dbCnx, effectiveCommand.CommandText, effectiveCommand.Parameters, effectiveCommand.Transaction, effectiveCommand.CommandTimeout, effectiveCommand.CommandType);
            }
            finally
            {
                FreeDbConnection(dbCnx);
            }
        }

        /// <summary>
        /// Execute a command that returns the first row of the resultset or a null object.<br/>
        /// Uses &lt;DefaultBufferedQueryTimeout&gt; default timeout value.
        /// </summary>
        /// <param name="command"></param>
        /// <returns><see cref="object" />.</returns>
        public dynamic QueryFirstOrDefault(string sql, object param = null, CommandType? commandType = null)
        {
            CommandDefinition command = new CommandDefinition(sql, param, Transaction, DefaultTimeOut, commandType);

            return QueryFirstOrDefault(command);
        }

        /// <summary>
        /// Execute a command that returns a single row of the resultset.<br/>
        /// If there are zero elements or more than one elements, this method will raise an exception.<br/>
        /// Uses &lt;DefaultBufferedQueryTimeout&gt; default timeout value.
        /// </summary>
        /// <param name="command"></param>
        /// <returns><see cref="object" />.</returns>
        /// <exception cref="InvalidOperationException">Occurs when command is invalid.</exception>
        [CLSCompliant(false)]
        public dynamic QuerySingle(CommandDefinition command)
        {
            ThrowIfSqlOperationNotAllowed(command.CommandText);

            using EffectiveCommandContext commandContext = CreateEffectiveCommand(command);
            CommandDefinition effectiveCommand = commandContext.Command;
            IDbConnection dbCnx = GetDbConnectionAsync().GetAwaiter().GetResult();

            try
            {
                LogSql(effectiveCommand);

                return SqlMapper.QuerySingle(dbCnx, effectiveCommand.CommandText, effectiveCommand.Parameters, effectiveCommand.Transaction, effectiveCommand.CommandTimeout, effectiveCommand.CommandType);
            }
            finally
            {
                FreeDbConnection(dbCnx);
            }
        }

        /// <summary>
        /// Execute a command that returns a single row of the resultset.<br/>
        /// If there are zero elements or more than one elements, this method will raise an exception.<br/>
        /// Uses &lt;DefaultBufferedQueryTimeout&gt; default timeout value.
        /// </summary>
        /// <param name="command"></param>
        /// <returns><see cref="object" />.</returns>
        /// <exception cref="InvalidOperationException">Occurs when command is invalid.</exception>
        public dynamic QuerySingle(string sql, object param = null, CommandType? commandType = null)
        {
            CommandDefinition command = new CommandDefinition(sql, param, Transaction, DefaultTimeOut, commandType);

            return QuerySingle(command);
        }

        /// <summary>
        /// Execute a command that returns a single row of the resultset or a null object.<br/>
        /// If there are more than one elements, this method will raise an exception.<br/>
        /// Uses &lt;DefaultBufferedQueryTimeout&gt; default timeout value.
        /// </summary>
        /// <param name="command"></param>
        /// <returns><see cref="object" />.</returns>
        [CLSCompliant(false)]
        public dynamic QuerySingleOrDefault(CommandDefinition command)
        {
            ThrowIfSqlOperationNotAllowed(command.CommandText);

            using EffectiveCommandContext commandContext = CreateEffectiveCommand(command);
            CommandDefinition effectiveCommand = commandContext.Command;
            IDbConnection dbCnx = GetDbConnectionAsync().GetAwaiter().GetResult();

            try
            {
                LogSql(effectiveCommand);

                return SqlMapper.QuerySingleOrDefault(dbCnx, effectiveCommand.CommandText, effectiveCommand.Parameters, effectiveCommand.Transaction, effectiveCommand.CommandTimeout, effectiveCommand.CommandType);
            }
            finally
            {
                FreeDbConnection(dbCnx);
            }
        }

        /// <summary>
        /// Execute a command that returns a single row of the resultset or a null object.<br/>
        /// If there are more than one elements, this method will raise an exception.<br/>
        /// Uses &lt;DefaultBufferedQueryTimeout&gt; default timeout value.
        /// </summary>
        /// <param name="command"></param>
        /// <returns><see cref="object" />.</returns>
        public dynamic QuerySingleOrDefault(string sql, object param = null, CommandType? commandType = null)
        {
            CommandDefinition command = new CommandDefinition(sql, param, Transaction, DefaultTimeOut, commandType);

            return QuerySingleOrDefault(command);
        }

        /// <summary>
        /// Execute command and read the results as 'T' typed objects.<br/>
        /// Uses &lt;DefaultBufferedQueryTimeout&gt; default timeout value.
        /// </summary>
        public IEnumerable<T> Query<T>(string sql, object param = null, CommandType? commandType = null)
        {
            CommandDefinition command = new CommandDefinition(sql, param, Transaction, DefaultTimeOut, commandType);

            return Query<T>(command);
        }

        /// <summary>
        /// Execute command and read the results as 'T' typed objects.<br/>
        /// Uses &lt;DefaultBufferedQueryTimeout&gt; default timeout value.
        /// </summary>
        [CLSCompliant(false)]
        public IEnumerable<T> Query<T>(CommandDefinition command)
        {
            ThrowIfSqlOperationNotAllowed(command.CommandText);

            using EffectiveCommandContext commandContext = CreateEffectiveCommand(command);
            CommandDefinition effectiveCommand = commandContext.Command;
            IDbConnection dbCnx = GetDbConnectionAsync().GetAwaiter().GetResult();

            try
            {
                LogSql(effectiveCommand);

                return SqlMapper.Query<T>(dbCnx, effectiveCommand);
            }
            finally
            {
                FreeDbConnection(dbCnx);
            }
        }

        /// <summary>
        /// Execute a command that returns the first row of the resultset as a 'T' typed object.<br/>
        /// A sequence containing no elements will raise an exception.
        /// </summary>
        public T QueryFirst<T>(string sql, object param = null, CommandType? commandType = null)
        {
            CommandDefinition command = new CommandDefinition(sql, param, Transaction, DefaultTimeOut, commandType);

            return QueryFirst<T>(command);
        }

        /// <summary>
        /// Execute a command that returns the first row of the resultset as a 'T' typed object.<br/>
        /// A sequence containing no elements will raise an exception.
        /// </summary>
        [CLSCompliant(false)]
        public T QueryFirst<T>(CommandDefinition command)
        {
            ThrowIfSqlOperationNotAllowed(command.CommandText);

            using EffectiveCommandContext commandContext = CreateEffectiveCommand(command);
            CommandDefinition effectiveCommand = commandContext.Command;
            IDbConnection dbCnx = GetDbConnectionAsync().GetAwaiter().GetResult();

            try
            {
                LogSql(effectiveCommand);

                return SqlMapper.QueryFirst<T>(dbCnx, effectiveCommand);
            }
            finally
            {
                FreeDbConnection(dbCnx);
            }
        }

        /// <summary>
        /// Execute a command that returns the first row of the resultset as a 'T' typed object or a default value.
        /// </summary>
        public T? QueryFirstOrDefault<T>(string sql, object param = null, CommandType? commandType = null)
        {
            CommandDefinition command = new CommandDefinition(sql, param, Transaction, DefaultTimeOut, commandType);

            return QueryFirstOrDefault<T>(command);
        }

        /// <summary>
        /// Execute a command that returns the first row of the resultset as a 'T' typed object or a default value.
        /// </summary>
        [CLSCompliant(false)]
        public T? QueryFirstOrDefault<T>(CommandDefinition command)
        {
            ThrowIfSqlOperationNotAllowed(command.CommandText);

            using EffectiveCommandContext commandContext = CreateEffectiveCommand(command);
            CommandDefinition effectiveCommand = commandContext.Command;
            IDbConnection dbCnx = GetDbConnectionAsync().GetAwaiter().GetResult();

            try
            {
                LogSql(effectiveCommand);

                return SqlMapper.QueryFirstOrDefault<T>(dbCnx, effectiveCommand);
            }
            finally
            {
                FreeDbConnection(dbCnx);
            }
        }

        /// <summary>
        /// Execute a command that returns a single row of the resultset as a 'T' typed object.<br/>
        /// If there are zero elements or more than one elements, this method will raise an exception.
        /// </summary>
        public T QuerySingle<T>(string sql, object param = null, CommandType? commandType = null)
        {
            CommandDefinition command = new CommandDefinition(sql, param, Transaction, DefaultTimeOut, commandType);

            return QuerySingle<T>(command);
        }

        /// <summary>
        /// Execute a command that returns a single row of the resultset as a 'T' typed object.<br/>
        /// If there are zero elements or more than one elements, this method will raise an exception.
        /// </summary>
        [CLSCompliant(false)]
        public T QuerySingle<T>(CommandDefinition command)
        {
            ThrowIfSqlOperationNotAllowed(command.CommandText);

            using EffectiveCommandContext commandContext = CreateEffectiveCommand(command);
            CommandDefinition effectiveCommand = commandContext.Command;
            IDbConnection dbCnx = GetDbConnectionAsync().GetAwaiter().GetResult();

            try
            {
                LogSql(effectiveCommand);

                return SqlMapper.QuerySingle<T>(dbCnx, effectiveCommand);
            }
            finally
            {
                FreeDbConnection(dbCnx);
            }
        }

        /// <summary>
        /// Execute a command that returns a single row of the resultset as a 'T' typed object or a default value.<br/>
        /// If there are more than one elements, this method will raise an exception.
        /// </summary>
        public T? QuerySingleOrDefault<T>(string sql, object param = null, CommandType? commandType = null)
        {
            CommandDefinition command = new CommandDefinition(sql, param, Transaction, DefaultTimeOut, commandType);

            return QuerySingleOrDefault<T>(command);
        }

        /// <summary>
        /// Execute a command that returns a single row of the resultset as a 'T' typed object or a default value.<br/>
        /// If there are more than one elements, this method will raise an exception.
        /// </summary>
        [CLSCompliant(false)]
        public T? QuerySingleOrDefault<T>(CommandDefinition command)
        {
            ThrowIfSqlOperationNotAllowed(command.CommandText);

            using EffectiveCommandContext commandContext = CreateEffectiveCommand(command);
            CommandDefinition effectiveCommand = commandContext.Command;
            IDbConnection dbCnx = GetDbConnectionAsync().GetAwaiter().GetResult();

            try
            {
                LogSql(effectiveCommand);

                return SqlMapper.QuerySingleOrDefault<T>(dbCnx, effectiveCommand);
            }
            finally
            {
                FreeDbConnection(dbCnx);
            }
        }

        /// <summary>
        /// Execute command and read the results as objects of the given type.
        /// </summary>
        public IEnumerable<object> Query(Type type, string sql, object param = null, CommandType? commandType = null)
        {
            CommandDefinition command = new CommandDefinition(sql, param, Transaction, DefaultTimeOut, commandType);

            return Query(type, command);
        }

        /// <summary>
        /// Execute command and read the results as objects of the given type.
        /// </summary>
        [CLSCompliant(false)]
        public IEnumerable<object> Query(Type type, CommandDefinition command)
        {
            ThrowIfSqlOperationNotAllowed(command.CommandText);

            using EffectiveCommandContext commandContext = CreateEffectiveCommand(command);
            CommandDefinition effectiveCommand = commandContext.Command;
            IDbConnection dbCnx = GetDbConnectionAsync().GetAwaiter().GetResult();

            try
            {
                LogSql(effectiveCommand);

                return SqlMapper.Query(dbCnx, type, effectiveCommand.CommandText, effectiveCommand.Parameters, effectiveCommand.Transaction, effectiveCommand.Buffered, effectiveCommand.CommandTimeout, effectiveCommand.CommandType);
            }
            finally
            {
                FreeDbConnection(dbCnx);
            }
        }

        /// <summary>
        /// Execute a command that returns the first row of the resultset as an object of the given type.
        /// </summary>
        public object QueryFirst(Type type, string sql, object param = null, CommandType? commandType = null)
        {
            CommandDefinition command = new CommandDefinition(sql, param, Transaction, DefaultTimeOut, commandType);

            return QueryFirst(type, command);
        }

        /// <summary>
        /// Execute a command that returns the first row of the resultset as an object of the given type.
        /// </summary>
        [CLSCompliant(false)]
        public object QueryFirst(Type type, CommandDefinition command)
        {
            ThrowIfSqlOperationNotAllowed(command.CommandText);

            using EffectiveCommandContext commandContext = CreateEffectiveCommand(command);
            CommandDefinition effectiveCommand = commandContext.Command;
            IDbConnection dbCnx = GetDbConnectionAsync().GetAwaiter().GetResult();

            try
            {
                LogSql(effectiveCommand);

                return SqlMapper.QueryFirst(dbCnx, type, effectiveCommand.CommandText, effectiveCommand.Parameters, effectiveCommand.Transaction, effectiveCommand.CommandTimeout, effectiveCommand.CommandType);
            }
            finally
            {
                FreeDbConnection(dbCnx);
            }
        }

        /// <summary>
        /// Execute a command that returns the first row of the resultset as an object of the given type or a null object.
        /// </summary>
        public object? QueryFirstOrDefault(Type type, string sql, object param = null, CommandType? commandType = null)
        {
            CommandDefinition command = new CommandDefinition(sql, param, Transaction, DefaultTimeOut, commandType);

            return QueryFirstOrDefault(type, command);
        }

        /// <summary>
        /// Execute a command that returns the first row of the resultset as an object of the given type or a null object.
        /// </summary>
        [CLSCompliant(false)]
        public object? QueryFirstOrDefault(Type type, CommandDefinition command)
        {
            ThrowIfSqlOperationNotAllowed(command.CommandText);

            using EffectiveCommandContext commandContext = CreateEffectiveCommand(command);
            CommandDefinition effectiveCommand = commandContext.Command;
            IDbConnection dbCnx = GetDbConnectionAsync().GetAwaiter().GetResult();

            try
            {
                LogSql(effectiveCommand);

                return SqlMapper.QueryFirstOrDefault(dbCnx, type, effectiveCommand.CommandText, effectiveCommand.Parameters, effectiveCommand.Transaction, effectiveCommand.CommandTimeout, effectiveCommand.CommandType);
            }
            finally
            {
                FreeDbConnection(dbCnx);
            }
        }

        /// <summary>
        /// Execute a command that returns a single row of the resultset as an object of the given type.
        /// </summary>
        public object QuerySingle(Type type, string sql, object param = null, CommandType? commandType = null)
        {
            CommandDefinition command = new CommandDefinition(sql, param, Transaction, DefaultTimeOut, commandType);

            return QuerySingle(type, command);
        }

        /// <summary>
        /// Execute a command that returns a single row of the resultset as an object of the given type.
        /// </summary>
        [CLSCompliant(false)]
        public object QuerySingle(Type type, CommandDefinition command)
        {
            ThrowIfSqlOperationNotAllowed(command.CommandText);

            using EffectiveCommandContext commandContext = CreateEffectiveCommand(command);
            CommandDefinition effectiveCommand = commandContext.Command;
            IDbConnection dbCnx = GetDbConnectionAsync().GetAwaiter().GetResult();

            try
            {
                LogSql(effectiveCommand);

                return SqlMapper.QuerySingle(dbCnx, type, effectiveCommand.CommandText, effectiveCommand.Parameters, effectiveCommand.Transaction, effectiveCommand.CommandTimeout, effectiveCommand.CommandType);
            }
            finally
            {
                FreeDbConnection(dbCnx);
            }
        }

        /// <summary>
        /// Execute a command that returns a single row of the resultset as an object of the given type or a null object.
        /// </summary>
        public object? QuerySingleOrDefault(Type type, string sql, object param = null, CommandType? commandType = null)
        {
            CommandDefinition command = new CommandDefinition(sql, param, Transaction, DefaultTimeOut, commandType);

            return QuerySingleOrDefault(type, command);
        }

        /// <summary>
        /// Execute a command that returns a single row of the resultset as an object of the given type or a null object.
        /// </summary>
        [CLSCompliant(false)]
        public object? QuerySingleOrDefault(Type type, CommandDefinition command)
        {
            ThrowIfSqlOperationNotAllowed(command.CommandText);

            using EffectiveCommandContext commandContext = CreateEffectiveCommand(command);
            CommandDefinition effectiveCommand = commandContext.Command;
            IDbConnection dbCnx = GetDbConnectionAsync().GetAwaiter().GetResult();

            try
            {
                LogSql(effectiveCommand);

                return SqlMapper.QuerySingleOrDefault(dbCnx, type, effectiveCommand.CommandText, effectiveCommand.Parameters, effectiveCommand.Transaction, effectiveCommand.CommandTimeout, effectiveCommand.CommandType);
            }
            finally
            {
                FreeDbConnection(dbCnx);
            }
        }

        /// <summary>
        /// Execute a command that returns multiple types from the resultset.<br/>
        /// Uses &lt;DefaultBufferedQueryTimeout&gt; default timeout value.
        /// </summary>
        /// <param name="readMultiple">Method provided by mapper to deserialize result.</param>
        /// <param name="command"></param>
        /// <returns><see cref="object" />.</returns>
        /// <exception cref="InvalidOperationException">Occurs when command is invalid.</exception>
        [CLSCompliant(false)]
        public object? QueryMultiple(Func<SqlMapper.GridReader, object> readMultiple, CommandDefinition command)
        {
            ThrowIfSqlOperationNotAllowed(command.CommandText);

            using EffectiveCommandContext commandContext = CreateEffectiveCommand(command);
            CommandDefinition effectiveCommand = commandContext.Command;
            IDbConnection dbCnx = GetDbConnectionAsync().GetAwaiter().GetResult();

            try
            {
                LogSql(effectiveCommand);

                using SqlMapper.GridReader dr = SqlMapper.QueryMultiple(dbCnx, effectiveCommand);

                // Same rule as QueryMultipleAsync: all grids must be read inside readMultiple.
                return readMultiple(dr);
            }
            finally
            {
                FreeDbConnection(dbCnx);
            }
        }

        /// <summary>
        /// Execute a command that returns multiple types from the resultset.<br/>
        /// Uses &lt;DefaultBufferedQueryTimeout&gt; default timeout value.
        /// </summary>
        /// <param name="readMultiple">Method provided by mapper to deserialize result.</param>
        /// <returns><see cref="object" />.</returns>
        [CLSCompliant(false)]
        public object? QueryMultiple(Func<SqlMapper.GridReader, object> readMultiple, string sql, object param = null, CommandType? commandType = null)
        {
            CommandDefinition command = new CommandDefinition(sql, param, Transaction, DefaultTimeOut, commandType);

            return QueryMultiple(readMultiple, command);
        }

        /// <summary>
        /// Bulk copy to table specified.<br/>
        /// Uses &lt;DefaultBufferedQueryTimeout&gt; default timeout value.
        /// </summary>
        /// <param name="bulkParams"></param>
        /// <returns>Number of affected rows.</returns>
        public long BulkCopy(BaseQueryBulkCopyParams bulkParams)
        {
            return BulkCopy(bulkParams, null);
        }

        /// <summary>
        /// Bulk copy to table specified.<br/>
        /// Uses &lt;DefaultBufferedQueryTimeout&gt; default timeout value.
        /// </summary>
        /// <param name="bulkParams"></param>
        /// <returns>Number of affected rows.</returns>
        public long BulkCopy(BaseQueryBulkCopyParams bulkParams, TickProgress progress)
        {
            LogInformation("Démarrage d'une opération BulkCopy().");
            long lRes = InternalBulkCopy(bulkParams, progress);

            // Same normalisation as BulkCopyAsync: negative means -1, zero is success.
            if (lRes < 0)
            {
                LogError("L'opération BulkCopy() a échoué.");
                return -1;
            }

            LogInformation("L'opération BulkCopy() s'est terminée avec succès et a permis la copie de {iNbRecords} enregistrements.", lRes);
            return lRes;
        }

        /// <summary>
        /// Bulk copy to table specified.<br/>
        /// Uses &lt;DefaultBufferedQueryTimeout&gt; default timeout value.
        /// </summary>
        /// <param name="bulkParams"></param>
        /// <returns>Number of affected rows.</returns>
        public long BulkCopy(BaseDataTableBulkCopyParams bulkParams)
        {
            return BulkCopy(bulkParams, null);
        }

        /// <summary>
        /// Bulk copy to table specified.<br/>
        /// Uses &lt;DefaultBufferedQueryTimeout&gt; default timeout value.
        /// </summary>
        /// <param name="bulkParams"></param>
        /// <returns>Number of affected rows.</returns>
        public long BulkCopy(BaseDataTableBulkCopyParams bulkParams, TickProgress progress)
        {
            LogInformation("Démarrage d'une opération BulkCopy().");
            long lRes = InternalBulkCopy(bulkParams, progress);

            if (lRes < 0)
            {
                LogError("L'opération BulkCopy() a échoué.");
                return -1;
            }

            LogInformation("L'opération BulkCopy() s'est terminée avec succès et a permis la copie de {iNbRecords} enregistrements.", lRes);
            return lRes;
        }

        /// <summary>
        /// Get an empty data table from table specified.
        /// </summary>
        /// <param name="tableName"></param>
        /// <returns>Empty data table from table specified</returns>
        /// <exception cref="NotSupportedException">Overring class does no implement abstract method CreateDbCommand()</exception>
        /// <exception cref="InvalidOperationException">Occurs when command is invalid.</exception>
        public DataTable GetEmptyDataTableFrom(string tableName)
        {
            // Same schema-only query as GetEmptyDataTableFromAsync, with tableName concatenated as
            // given.
            CommandDefinition command = new CommandDefinition("SELECT * FROM " + tableName + " WHERE 0=1;", null, Transaction, DefaultTimeOut, CommandType.Text);
            using EffectiveCommandContext commandContext = CreateEffectiveCommand(command);
            CommandDefinition effectiveCommand = commandContext.Command;
            IDbConnection dbCnx = GetDbConnectionAsync().GetAwaiter().GetResult();

            try
            {
                LogSql(effectiveCommand);

                //QueryAsDataTable doesn't read anyting from source table due to bad SQL WHERE clause.
                return QueryAsDataTable(dbCnx, effectiveCommand);
            }
            finally
            {
                FreeDbConnection(dbCnx);
            }
        }

        #endregion
        #region ExecuteAsDataTable

        /// <summary>
        /// Execute command that returns DataTable.<br/>
        /// Uses &lt;DefaultBufferedQueryTimeout&gt; default timeout value.
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="param"></param>
        /// <param name="commandType"></param>
        /// <returns></returns>
        /// <exception cref="NotSupportedException">Overring class does no implement abstract method CreateDbCommand()</exception>
        /// <exception cref="InvalidOperationException">Occurs when command is invalid.</exception>
        public DataTable GetDataTable(string sql, object param = null, CommandType? commandType = null)
        {
            CommandDefinition command = new CommandDefinition(sql, param, Transaction, DefaultTimeOut, commandType);
            using EffectiveCommandContext commandContext = CreateEffectiveCommand(command);
            CommandDefinition effectiveCommand = commandContext.Command;
            IDbConnection dbCnx = GetDbConnectionAsync().GetAwaiter().GetResult();

            try
            {
                LogSql(effectiveCommand);

                return QueryAsDataTable(dbCnx, effectiveCommand);
            }
            finally
            {
                FreeDbConnection(dbCnx);
            }
        }

        #endregion
        #endregion

        #region Compact database

        protected abstract Task<bool> InternalCompactDatabaseAsync(DatabaseShrinkMode shrinkMode, int shrinkTimeOut, TickProgress progress, CancellationToken cancellationToken = default);

        protected abstract bool InternalCompactDatabase(DatabaseShrinkMode shrinkMode, int shrinkTimeOut, TickProgress progress);

        #endregion
    }
}
