/*
 * Tests what DBStore reports for registered databases and its refusal of an unregistered one. Also
 * tests a select-only worker that reads but throws NotAllowedSqlOperationException on writes,
 * giving the statement and the calling method.
 */
using GallaTor.Data.Example;

namespace GallaTor.Data.Tests;

public class DBStoreTests
{
    private static readonly DBId Main = ExampleDatabases.Main;

    [Fact]
    public void DBStore_DescribesARegisteredDatabase_AndRefusesAnUnregisteredOne()
    {
        using var env = new TestEnvironment();
        env.Register<SqliteDBWorker, ExampleDBChecker>(Main);
        var withoutChecker = new DBId("WithoutChecker");
        // Registered without a checker type, so NewChecker for it returns null below.
        env.DbStore.RegisterDB<SqliteDBWorker>(withoutChecker, new SqliteConnectionString(env.Settings(withoutChecker)));

        // No migration has run here, so the registered database reports version 1.
        Assert.Equal(new VersionDb(1), env.DbStore.DatabaseVersion(Main));
        Assert.Equal("Main", env.DbStore.DatabaseName(Main));
        // The SQLite connection string is built from the settings file path.
        Assert.Equal($"Data Source={env.Settings(Main).DatabaseFile}", env.DbStore.CnxString(Main).GetConnectionString());
        Assert.IsType<ExampleDBChecker>(env.DbStore.NewChecker(Main));
        Assert.Null(env.DbStore.NewChecker(withoutChecker));

        var unregistered = Assert.Throws<ArgumentException>(() => env.DbStore.NewWorker<SqliteDBWorker>(new DBId("Unregistered")));
        // Only the start of the message is compared.
        Assert.StartsWith("'DBStore.GetInfo' is wasn't called for Db:", unregistered.Message);
    }

    [Fact]
    public void SelectOnlyWorker_Reads_ButRefusesToWrite()
    {
        using var env = new TestEnvironment();
        // A normal worker writes the row that the select-only worker reads back.
        using (var db = env.MainWithItems<SqliteDBWorker>())
        {
            db.Execute("INSERT INTO Item (Name) VALUES ('a')");
        }
        using var reader = env.DbStore.NewSelectOnlyWorker<SqliteDBWorker>(Main, 5);

        // Leading blanks and a lowercase select still pass as a read.
        Assert.Equal("a", reader.QuerySingle<string>("  select Name FROM Item"));
        var execute = Assert.Throws<NotAllowedSqlOperationException>(() => reader.Execute("DELETE FROM Item"));
        Assert.Equal("DELETE FROM Item", execute.SqlStatement);
        Assert.Equal("Execute()", execute.CallingMethodName);
        Assert.Equal("Main", execute.DatabaseName);
        // The reported statement is trimmed, and a write is refused even through ExecuteScalar
        // with RETURNING.
        var scalar = Assert.Throws<NotAllowedSqlOperationException>(() => reader.ExecuteScalar<string>("  UPDATE Item SET Name = 'b' RETURNING Name "));
        Assert.Equal("UPDATE Item SET Name = 'b' RETURNING Name", scalar.SqlStatement);
        Assert.Equal("ExecuteScalar()", scalar.CallingMethodName);
        // The refused DELETE and UPDATE changed nothing: the row still reads 'a'.
        Assert.Equal(["a"], reader.Query<string>("SELECT Name FROM Item"));
    }
}
