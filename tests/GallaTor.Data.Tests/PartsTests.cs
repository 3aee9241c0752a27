/*
 * Unit tests for small shared parts: Dapper's handling of DateOnly and TimeOnly, the JSON
 * converter for DataRow, the three neighbour requirement modes, the SQL text of foreign key
 * actions, and boolean parsing of connection string values. Each test builds its input in memory
 * and needs no database file. The first test also uses a SQLite connection that records the
 * parameters Dapper creates.
 */
using System.Data;
using System.Text.Json;

using Dapper;

using GallaTor.Data.Startup;
using GallaTor.Text.Json.Converters;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace GallaTor.Data.Tests;

public class PartsTests
{
    /// <summary>
    /// The DataTable below has DateTime and TimeSpan columns, so filling these DateOnly and
    /// TimeOnly properties needs the conversion this test checks.
    /// </summary>
    public sealed class Slot
    {
        public DateOnly Day { get; set; }
        public TimeOnly Hour { get; set; }
    }

    [Fact]
    public void SetupDapper_ReadsDateOnlyAndTimeOnlyFromSqlServerValues_AndWritesThemAsDateAndTimeParameters()
    {
        using ILoggerFactory loggerFactory = LoggerFactory.Create(_ => { });
        // The service collection is thrown away. The test relies only on what SetupDapper changes
        // outside it.
        new ServiceCollection().SetupDapper(loggerFactory);
        using var table = new DataTable();
        table.Columns.Add("Day", typeof(DateTime));
        table.Columns.Add("Hour", typeof(TimeSpan));
        // The row holds values as they come from SQL Server date and time columns: a DateTime at
        // midnight and a TimeSpan.
        table.Rows.Add(new DateTime(2024, 5, 17), new TimeSpan(13, 45, 30));

        Slot slot = table.CreateDataReader().Parse<Slot>().Single();
        Assert.Equal(new DateOnly(2024, 5, 17), slot.Day);
        Assert.Equal(new TimeOnly(13, 45, 30), slot.Hour);

        using var connection = new CapturingSqliteConnection();
        // SQLite concatenates the two parameters. The first ten characters are the date written as
        // 2024-05-17.
        Assert.Equal("2024-05-17", connection.ExecuteScalar<string>("SELECT @Day || @Hour", slot)![..10]);
        // TrimStart gives the keys Day and Hour whether or not the parameter names carry the @
        // prefix.
        var parameters = connection.CreatedParameters.ToDictionary(parameter => parameter.ParameterName.TrimStart('@'));
        Assert.Equal((DbType.Date, DbType.Time), (parameters["Day"].DbType, parameters["Hour"].DbType));
    }

    [Fact]
    public void DataRowConverter_WritesEachColumnAsAString_AndRefusesToRead()
    {
        using var table = new DataTable();
        table.Columns.Add("Id", typeof(int));
        table.Columns.Add("Valid", typeof(bool));
        table.Columns.Add("Note", typeof(string));
        DataRow row = table.Rows.Add(123, true, DBNull.Value);
        var options = new JsonSerializerOptions { Converters = { new DataRowConverter() } };

        // Each value is written as its string form: 123 becomes "123" and true becomes "True",
        // while DBNull becomes JSON null rather than a string.
        Assert.Equal("{\"Id\":\"123\",\"Valid\":\"True\",\"Note\":null}", JsonSerializer.Serialize(row, options));
        // Reading is refused even for an empty object.
        Assert.Throws<NotSupportedException>(() => JsonSerializer.Deserialize<DataRow>("{}", options));
    }

    [Fact]
    public void NeighborDbRequirement_EvaluatesAndPrintsItsThreeModes()
    {
        var database = new DBId("B");
        var minimum = new NeighborDbRequirement(database, 2, DbVersionRequirement.RequireMinimumVersion);
        var exact = new NeighborDbRequirement(database, 2, DbVersionRequirement.RequireExactVersion);
        var maximum = new NeighborDbRequirement(database, 2, DbVersionRequirement.RequireMaximumVersion);

        // With a bound of 2, minimum accepts 2 and 3, exact accepts only 2, and maximum accepts 1
        // and 2. ToString prints the database id, the operator and the bound.
        Assert.Equal((false, true, true), (minimum.EvaluateVersion(1), minimum.EvaluateVersion(2), minimum.EvaluateVersion(3)));
        Assert.Equal((false, true, false), (exact.EvaluateVersion(1), exact.EvaluateVersion(2), exact.EvaluateVersion(3)));
        Assert.Equal((true, true, false), (maximum.EvaluateVersion(1), maximum.EvaluateVersion(2), maximum.EvaluateVersion(3)));
        Assert.Equal(("B>=2", "B=2", "B<=2"), (minimum.ToString(), exact.ToString(), maximum.ToString()));

        // 9 is not a defined mode, so evaluation throws NotImplementedException with this message.
        var unknown = new NeighborDbRequirement(database, 2, (DbVersionRequirement)9);
        Assert.Equal("DatabaseNeighborRequirement: Mode not supported", Assert.Throws<NotImplementedException>(() => unknown.EvaluateVersion(2)).Message);
    }

    [Fact]
    public void ForeignKeyHelper_GivesTheFourSqlActions()
    {
        // The expected strings follow the order of the enum values passed to Select, one SQL
        // action for each.
        Assert.Equal(
            ["NO ACTION", "CASCADE", "SET NULL", "SET DEFAULT"],
            new[] { ForeignKeyAction.NoAction, ForeignKeyAction.Cascade, ForeignKeyAction.SetNull, ForeignKeyAction.SetDefaut }.Select(ForeignKeyHelper.GiveSqlAction));
        // An unknown action throws InvalidOperationException here, whereas an unknown requirement
        // mode throws NotImplementedException.
        var unknown = Assert.Throws<InvalidOperationException>(() => ForeignKeyHelper.GiveSqlAction((ForeignKeyAction)9));
        Assert.Equal("ForeignKeyHelper: Action not supported", unknown.Message);
    }

    [Fact]
    public void ParseBool_ReadsTrueYesFalseNo_EmptyAsFalse_AndTheRestThroughBoolParse()
    {
        // Surrounding spaces are trimmed, and true, false, yes and no match whatever their case.
        Assert.True(TestConnectionString.Parse(" true "));
        Assert.True(TestConnectionString.Parse("Yes"));
        Assert.False(TestConnectionString.Parse("FALSE"));
        Assert.False(TestConnectionString.Parse("no"));
        Assert.False(TestConnectionString.Parse(""));
        Assert.False(TestConnectionString.Parse(null));
        // This value is accepted through bool.Parse, which tolerates a trailing null character.
        // "maybe" fails in that same call with FormatException.
        Assert.True(TestConnectionString.Parse("true\0"));
        Assert.Throws<FormatException>(() => TestConnectionString.Parse("maybe"));
    }
}
