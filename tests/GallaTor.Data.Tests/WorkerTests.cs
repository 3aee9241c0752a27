/*
 * Tests worker behaviour beyond single queries: a session that keeps one connection open, SQL
 * logging levels, bulk copy results with and without bulk copy support, compaction of the database
 * file, and retries when a database cannot be opened. Each test uses a fresh TestEnvironment and
 * its own temporary folder.
 */
using GallaTor.Data.Example;

using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace GallaTor.Data.Tests;

public class WorkerTests
{
    private static readonly DBId Main = ExampleDatabases.Main;

    [Fact]
    public async Task Session_UsesOneConnectionUntilClosed()
    {
        using var env = new TestEnvironment();
        // TestConnectionString turns pooling off. Since SQLite temp tables live on one connection,
        // Scratch cannot be reached once the session's connection closes.
        env.DbStore.RegisterDB<SqliteDBWorker>(Main, new TestConnectionString(env.Settings(Main)));
        using var db = env.DbStore.NewWorker<SqliteDBWorker>(Main);

        // SetSessionContext throws when no session is running.
        Assert.Throws<InvalidOperationException>(() => db.SetSessionContext("UserId", 1));
        Guid session = await db.StartDbSessionAsync();
        db.Execute("CREATE TEMP TABLE Scratch (Id INTEGER)");
        db.Execute("INSERT INTO Scratch VALUES (1)");
        Assert.Equal(1, db.ExecuteScalar<int>("SELECT count(*) FROM Scratch"));
        db.CloseDbSession(session);

        Assert.False(db.IsSessionRunning);
        // After the session closes, the query runs on a new connection where Scratch does not
        // exist.
        Assert.Throws<SqliteException>(() => db.ExecuteScalar<int>("SELECT count(*) FROM Scratch"));
    }

    [Fact]
    public void SetSqlLogLevel_RefusesAnUnsupportedLevel_AndLogsTheSqlAtTheChosenOne()
    {
        using var env = new TestEnvironment();
        using var db = env.MainWithItems<SqliteDBWorker>();
        var logger = new ListLogger();
        db.AttachLogger(logger);

        var unsupported = Assert.Throws<ArgumentException>(() => db.SetSqlLogLevel(LogLevel.Warning));
        Assert.Equal("Log level is not supported:\nWarning\nSuppported values:\nTrace, Debug, Information, None", unsupported.Message);

        db.SetSqlLogLevel(LogLevel.Information);
        // The logged line collapses the newline and indentation to single spaces, puts the
        // database id in brackets and writes the parameters as JSON.
        db.ExecuteScalar<string>("SELECT Name\n    FROM Item WHERE Id = @Id", new { Id = 1 });
        Assert.Contains((LogLevel.Information, "[Main] Command : SELECT Name FROM Item WHERE Id = @Id Parameters : {\"Id\":1}"), logger.Entries);
    }

    [Fact]
    public async Task BulkCopy_ReturnsTheCopiedRowCount_OrMinusOneWithoutABulkCopy()
    {
        using var env = new TestEnvironment();
        using var db = env.MainWithItems<BulkCopyWorker>();
        var plain = new DBId("Plain");
        env.DbStore.RegisterDB<SqliteDBWorker>(plain, new SqliteConnectionString(env.Settings(plain)));
        using var withoutBulkCopy = env.DbStore.NewWorker<SqliteDBWorker>(plain);
        var bulkParams = new BaseQueryBulkCopyParams { SourceDBId = Main, SourceSqlCountCommand = "", SourceSqlReaderCommand = "", DestinationTableName = "Item", BatchSize = 1, NotifyAfter = 1 };

        // BulkCopyWorker returns Result from both its sync and async bulk copy. A plain
        // SqliteDBWorker gives -1.
        db.Result = 12;
        Assert.Equal(12, db.BulkCopy(bulkParams));
        Assert.Equal(12, await db.BulkCopyAsync(bulkParams));
        Assert.Equal(-1, withoutBulkCopy.BulkCopy(bulkParams));
        Assert.Equal(-1, await withoutBulkCopy.BulkCopyAsync(bulkParams));
    }

    [Fact]
    public void CompactDatabase_RunsTheWorkersCompaction()
    {
        using var env = new TestEnvironment();
        using var db = env.MainWithItems<SqliteDBWorker>();
        // The recursive CTE makes 200 rows of 2000 hex characters each, from 1000 random bytes.
        // Deleting them all leaves the file at its grown size.
        db.Execute("INSERT INTO Item (Name) SELECT hex(randomblob(1000)) FROM (WITH RECURSIVE n(i) AS (SELECT 1 UNION ALL SELECT i + 1 FROM n WHERE i < 200) SELECT i FROM n)");
        db.Execute("DELETE FROM Item");
        var file = new FileInfo(env.Settings(Main).DatabaseFile);
        long before = file.Length;

        Assert.True(db.CompactDatabase(DatabaseShrinkMode.Full, 30));
        file.Refresh();
        // Full compaction must bring the file below a tenth of its earlier size.
        Assert.True(file.Length < before / 10);
    }

    [Fact]
    public void ADatabaseThatCannotBeOpened_IsRetried_ThenReportedUnavailable()
    {
        using var env = new TestEnvironment();
        var missing = new DBId("Missing");
        // Neither the database file nor any folder under its path exists, so every open attempt
        // fails.
        string unreachableFile = Path.Combine(env.Settings(missing).DatabaseFile, "no-folder", "missing.db");
        env.DbStore.RegisterDB<RetryingWorker>(missing, new SqliteConnectionString(new SqliteDbSettings(unreachableFile)));

        using var db = env.DbStore.NewWorker<RetryingWorker>(missing);
        // Creating the worker already tried to open the database: RetryingWorker allows three
        // retries and counts each failure.
        Assert.Equal(3, db.FailedAttempts);
        Assert.False(db.IsAvailable);
        var unavailable = Assert.Throws<DatabaseNotAvailableException>(() => db.DatabaseVersion);
        // The message shows the id as "missing" in lower case, although the DBId was created as
        // "Missing".
        Assert.Equal("La base de données [missing] n'est pas disponible sur le serveur.", unavailable.Message);
    }
}
