/*
 * Tests the query helpers of SqliteDBWorker against the Main example database with an Item table.
 * Each helper, sync or async, gives what its SQL gives. The DataTable helpers return rows and
 * column schemas. A worker that tracks its connections shows that failed commands and disposed
 * readers leave every connection it opened closed.
 */
using System.Data;
using System.Data.Common;

using GallaTor.Data.Example;

namespace GallaTor.Data.Tests;

public class WorkerQueryTests
{
    [Fact]
    public async Task Queries_GiveWhatTheSqlGives()
    {
        using var env = new TestEnvironment();
        using var db = env.MainWithItems<SqliteDBWorker>();

        // Execute returns the affected row count, so one statement inserting two rows gives 2.
        Assert.Equal(2, db.Execute("INSERT INTO Item (Name) VALUES (@First), (@Second)", new { First = "a", Second = "b" }));
        Assert.Equal(1, await db.ExecuteAsync("INSERT INTO Item (Name) VALUES ('c')"));
        // Without a type argument, ExecuteScalar gives SQLite's count as a long, hence 3L.
        Assert.Equal(3L, db.ExecuteScalar("SELECT count(*) FROM Item"));
        Assert.Equal("c", await db.ExecuteScalarAsync<string>("SELECT Name FROM Item WHERE Id = @Id", new { Id = 3 }));
        Assert.Equal(["a", "b", "c"], db.Query<string>("SELECT Name FROM Item ORDER BY Id"));
        // Untyped QueryAsync gives dynamic rows, read here by column name.
        Assert.Equal("b", (await db.QueryAsync("SELECT Name FROM Item WHERE Id = 2")).Single().Name);
        Assert.Equal("a", db.QueryFirst<string>("SELECT Name FROM Item ORDER BY Id"));
        Assert.Null(await db.QueryFirstOrDefaultAsync<string>("SELECT Name FROM Item WHERE Id = 9"));
        Assert.Equal("b", await db.QuerySingleAsync<string>("SELECT Name FROM Item WHERE Id = 2"));
        // QuerySingle throws on three rows, while QuerySingleOrDefault gives null when no row
        // matches.
        Assert.Throws<InvalidOperationException>(() => db.QuerySingle<string>("SELECT Name FROM Item"));
        Assert.Null(db.QuerySingleOrDefault<string>("SELECT Name FROM Item WHERE Id = 9"));

        const string twoResults = "SELECT count(*) FROM Item; SELECT Name FROM Item ORDER BY Id DESC";
        // The grid reads the result sets in order: the count 3, then the names in descending Id
        // order, whose first is "c".
        Assert.Equal("3 c", db.QueryMultiple(grid => $"{grid.ReadSingle<long>()} {grid.Read<string>().First()}", twoResults));
        Assert.Equal("3 c", await db.QueryMultipleAsync(grid => $"{grid.ReadSingle<long>()} {grid.Read<string>().First()}", twoResults));

        using (IDataReader reader = db.ExecuteReader("SELECT Name FROM Item ORDER BY Id"))
        {
            Assert.True(reader.Read());
            Assert.Equal("a", reader.GetString(0));
        }
        using (IDataReader reader = await db.ExecuteReaderAsync("SELECT Name FROM Item WHERE Id = 3"))
        {
            Assert.True(reader.Read());
            Assert.Equal("c", reader.GetString(0));
        }
    }

    [Fact]
    public async Task DataTables_GiveTheRowsAndTheColumns()
    {
        using var env = new TestEnvironment();
        using var db = env.MainWithItems<SqliteDBWorker>();
        db.Execute("INSERT INTO Item (Name) VALUES ('a'), ('b'), ('c')");

        // Min = 1 keeps Ids 2 and 3, so the names are "b" and "c".
        DataTable rows = db.GetDataTable("SELECT Id, Name FROM Item WHERE Id > @Min ORDER BY Id", new { Min = 1 });
        Assert.Equal(["b", "c"], rows.Rows.Cast<DataRow>().Select(row => (string)row["Name"]));
        DataTable asyncRows = await db.GetDataTableAsync("SELECT Name FROM Item");
        Assert.Equal(3, asyncRows.Rows.Count);

        // Built from a table name, this gives the columns of Item with no rows.
        DataTable empty = db.GetEmptyDataTableFrom("Item");
        Assert.Equal(["Id", "Name"], empty.Columns.Cast<DataColumn>().Select(column => column.ColumnName));
        Assert.Empty(empty.Rows);
        Assert.Equal(2, (await db.GetEmptyDataTableFromAsync("Item")).Columns.Count);

        // Dans une transaction, la connexion est déjà ouverte : seule la commande peut voir le jeton annulé.
        db.BeginTransaction();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => db.GetDataTableAsync("SELECT Name FROM Item", cancellationToken: new CancellationToken(true)));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => db.GetEmptyDataTableFromAsync("Item", new CancellationToken(true)));
    }

    [Fact]
    public async Task FailedCommands_AndDisposedReaders_CloseTheirConnection()
    {
        using var env = new TestEnvironment();
        using var db = env.MainWithItems<ConnectionTrackingWorker>();

        // Each failing command targets a missing table. The readers that succeed are disposed at
        // once.
        Assert.ThrowsAny<DbException>(() => db.Execute("INSERT INTO Missing VALUES (1)"));
        await Assert.ThrowsAnyAsync<DbException>(() => db.QueryAsync<string>("SELECT Name FROM Missing"));
        Assert.ThrowsAny<DbException>(() => db.ExecuteReader("SELECT Name FROM Missing"));
        db.ExecuteReader("SELECT Name FROM Item").Dispose();
        (await db.ExecuteReaderAsync("SELECT Name FROM Item")).Dispose();

        // Every connection the worker created is closed, whether its command failed or its reader
        // was disposed.
        Assert.All(db.Connections, dbCnx => Assert.Equal(ConnectionState.Closed, dbCnx.State));
    }
}
