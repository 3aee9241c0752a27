/*
 * Tests transactions on the example's Main database, using workers from TestEnvironment that have
 * an Item table. The tests cover begin, commit and rollback keyed by the Guid that
 * BeginTransaction returns; a queue of commands run in one transaction; bulk copy commands inside
 * such a queue; and a second worker joining the owner's transaction. Each test ends by reading the
 * Item names, which shows which inserts survived.
 */
using System.Text.Json;

using GallaTor.Data.Common;
using GallaTor.Data.Example;
using GallaTor.Monitoring;

using Microsoft.Data.Sqlite;

namespace GallaTor.Data.Tests;

public class TransactionTests
{
    private static readonly DBId Main = ExampleDatabases.Main;

    /// <summary>
    /// Wraps each plain SQL string in an UpdateSqlCommand, keeping the given order.
    /// </summary>
    private static SqlCommandsQueue Queue(params string[] sqlCommands)
    {
        var queue = new SqlCommandsQueue();
        foreach (string sql in sqlCommands)
        {
            queue.Enqueue(new UpdateSqlCommand(sql));
        }
        return queue;
    }

    [Fact]
    public void Transaction_CommitKeeps_RollbackDrops_AndMisuseThrows()
    {
        using var env = new TestEnvironment();
        using var db = env.MainWithItems<SqliteDBWorker>();

        // With no transaction running, commit or rollback throws for any Guid.
        Assert.Throws<InvalidOperationException>(() => db.CommitTransaction(Guid.NewGuid()));
        Assert.Throws<InvalidOperationException>(() => db.RollbackTransaction(Guid.NewGuid()));

        Guid kept = db.BeginTransaction();
        // A worker runs at most one transaction at a time.
        Assert.Throws<InvalidOperationException>(() => db.BeginTransaction());
        db.Execute("INSERT INTO Item (Name) VALUES ('kept')");
        // While a transaction runs, commit or rollback with a Guid other than the one
        // BeginTransaction returned throws nothing and leaves the transaction open.
        db.CommitTransaction(Guid.NewGuid());
        db.RollbackTransaction(Guid.NewGuid());
        Assert.True(db.IsTransactionRunning);
        db.CommitTransaction(kept);

        Guid dropped = db.BeginTransaction();
        db.Execute("INSERT INTO Item (Name) VALUES ('dropped')");
        db.RollbackTransaction(dropped);

        Assert.False(db.IsTransactionRunning);
        // Only the row from the committed transaction remains.
        Assert.Equal(["kept"], db.Query<string>("SELECT Name FROM Item"));
    }

    [Fact]
    public async Task ExecuteCommandsInTransaction_CommitsAllTheCommandsOrNone()
    {
        using var env = new TestEnvironment();
        using var db = env.MainWithItems<SqliteDBWorker>();

        // The whole queue runs in one transaction, and a single valid insert commits and returns
        // true.
        Assert.True(db.ExecuteCommandsInTransaction<BaseQueryBulkCopyParams>(30, true, Queue("INSERT INTO Item (Name) VALUES ('a')")));
        // A failing second command makes the call return false instead of throwing, and the first
        // insert, 'b', is undone with it.
        Assert.False(db.ExecuteCommandsInTransaction<BaseQueryBulkCopyParams>(30, true, Queue("INSERT INTO Item (Name) VALUES ('b')", "INSERT INTO Missing VALUES (1)")));
        Assert.False(await db.ExecuteCommandsInTransactionAsync<BaseQueryBulkCopyParams>(30, true, Queue("INSERT INTO Item (Name) VALUES ('c')", "INSERT INTO Missing VALUES (1)")));
        // With false as the second argument, even a valid single insert returns false, and 'd' is
        // not kept.
        Assert.False(await db.ExecuteCommandsInTransactionAsync<BaseQueryBulkCopyParams>(30, false, Queue("INSERT INTO Item (Name) VALUES ('d')")));
        // An empty queue throws rather than returning false.
        Assert.Throws<InvalidOperationException>(() => db.ExecuteCommandsInTransaction<BaseQueryBulkCopyParams>(30, true, Queue()));
        using var cancellation = new CancellationTokenSource();
        // The token is cancelled through the Cancel delegate given to the progress object, not
        // before the call. The call throws, and 'e' does not survive.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => db.ExecuteCommandsInTransactionAsync<BaseQueryBulkCopyParams>(30, true, Queue("INSERT INTO Item (Name) VALUES ('e')"), new TickProgress(cancellation.Cancel), cancellation.Token));

        Assert.False(db.IsTransactionRunning);
        // Of 'a' to 'e', only 'a' remains, because each failure above dropped its whole queue.
        Assert.Equal(["a"], db.Query<string>("SELECT Name FROM Item"));
    }

    [Fact]
    public async Task ExecuteCommandsInTransaction_HandsABulkCopyCommandToTheWorker_AndRollsBackWhenItFailsOrThrows()
    {
        using var env = new TestEnvironment();
        using var db = env.MainWithItems<BulkCopyWorker>();
        var bulkParams = new BaseQueryBulkCopyParams
        {
            SourceDBId = new DBId("Source"),
            SourceSqlCountCommand = "SELECT count(*) FROM Item",
            SourceSqlReaderCommand = "SELECT Name FROM Item WHERE Name <> 'x'",
            DestinationTableName = "Item",
            BatchSize = 10,
            NotifyAfter = 5,
        };
        // A bulk copy command is the keyword, then the separator, then the parameters serialized
        // as JSON. The worker parses it back into BaseQueryBulkCopyParams.
        string bulkCopyCommand = DataConstants.BulkCopyKeyword + DataConstants.Separator + JsonSerializer.Serialize(bulkParams);

        // Result is the count that BulkCopyWorker reports. With 4 the queue commits, and with -1
        // further down the call returns false.
        db.Result = 4;
        Assert.True(db.ExecuteCommandsInTransaction<BaseQueryBulkCopyParams>(30, true, Queue("INSERT INTO Item (Name) VALUES ('a')", bulkCopyCommand)));
        // Exactly one bulk copy reached the worker, and its fields survived the JSON round trip.
        BaseQueryBulkCopyParams received = Assert.Single(db.Received);
        Assert.Equal(bulkParams.SourceDBId, received.SourceDBId);
        Assert.Equal(bulkParams.SourceSqlReaderCommand, received.SourceSqlReaderCommand);
        Assert.Equal((bulkParams.DestinationTableName, bulkParams.BatchSize, bulkParams.NotifyAfter), (received.DestinationTableName, received.BatchSize, received.NotifyAfter));

        db.Result = -1;
        Assert.False(await db.ExecuteCommandsInTransactionAsync<BaseQueryBulkCopyParams>(30, true, Queue("INSERT INTO Item (Name) VALUES ('b')", bulkCopyCommand)));
        // Failure makes the worker throw a SqliteException, and the call still returns false
        // rather than throwing.
        db.Failure = new SqliteException("copie interrompue", 1);
        Assert.False(await db.ExecuteCommandsInTransactionAsync<BaseQueryBulkCopyParams>(30, true, Queue("INSERT INTO Item (Name) VALUES ('c')", bulkCopyCommand)));
        Assert.False(db.IsTransactionRunning);
        // Malformed JSON after the separator is not caught, so the JsonException escapes, yet no
        // transaction is left running.
        Assert.ThrowsAny<JsonException>(() => db.ExecuteCommandsInTransaction<BaseQueryBulkCopyParams>(30, true, Queue("INSERT INTO Item (Name) VALUES ('d')", DataConstants.BulkCopyKeyword + DataConstants.Separator + "{")));
        Assert.False(db.IsTransactionRunning);
        // Only 'a' from the first queue survives; 'b', 'c' and 'd' were rolled back.
        Assert.Equal(["a"], db.Query<string>("SELECT Name FROM Item"));
    }

    [Fact]
    public void JoinExternalTransaction_WritesInsideTheOwnersTransaction_UntilDetachedOrDisposed()
    {
        using var env = new TestEnvironment();
        using var owner = env.MainWithItems<SqliteDBWorker>();
        using var joiner = env.DbStore.NewWorker<SqliteDBWorker>(Main);

        // Joining fails while the owner has no transaction, and detaching fails when nothing was
        // joined.
        Assert.Throws<InvalidOperationException>(() => joiner.JoinExternalTransaction(owner));
        Assert.Throws<InvalidOperationException>(() => joiner.DetachExternalTransaction());

        Guid kept = owner.BeginTransaction();
        joiner.JoinExternalTransaction(owner);
        Assert.True(joiner.HasExternalTransactionRunning);
        // This insert belongs to the owner's transaction, so whether it is kept depends on the
        // owner's commit or rollback.
        joiner.Execute("INSERT INTO Item (Name) VALUES ('kept')");
        joiner.DetachExternalTransaction();
        owner.CommitTransaction(kept);

        Guid dropped = owner.BeginTransaction();
        joiner.JoinExternalTransaction(owner);
        joiner.Execute("INSERT INTO Item (Name) VALUES ('dropped')");
        joiner.DetachExternalTransaction();
        owner.RollbackTransaction(dropped);

        Assert.False(joiner.IsTransactionRunning);
        Assert.Equal(["kept"], joiner.Query<string>("SELECT Name FROM Item"));

        Guid own = joiner.BeginTransaction();
        // A worker with its own running transaction cannot join another worker's transaction.
        Assert.Throws<InvalidOperationException>(() => joiner.JoinExternalTransaction(owner));
        joiner.RollbackTransaction(own);

        Guid ownersAfterDispose = owner.BeginTransaction();
        // This worker is disposed without detaching, and its insert is still committed with the
        // owner's transaction.
        using (var disposedWhileJoined = env.DbStore.NewWorker<SqliteDBWorker>(Main))
        {
            disposedWhileJoined.JoinExternalTransaction(owner);
            disposedWhileJoined.Execute("INSERT INTO Item (Name) VALUES ('kept after dispose')");
        }
        owner.CommitTransaction(ownersAfterDispose);
        Assert.Equal(["kept", "kept after dispose"], owner.Query<string>("SELECT Name FROM Item ORDER BY Id"));
    }
}
