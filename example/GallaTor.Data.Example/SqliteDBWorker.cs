/*
 * Runs Dapper commands against a SQLite file. It creates SqliteConnection objects and turns Dapper
 * command definitions into SqliteCommand objects with named parameters. The schema version lives
 * in a DbVersion table, which is queued for creation together with its first row once the database
 * is created. Reading the version checks availability before it selects from that table.
 * Compaction runs VACUUM.
 */
using System.Data;
using System.Data.Common;

using Dapper;

using GallaTor.Monitoring;

using Microsoft.Data.Sqlite;

namespace GallaTor.Data.Example;

/// <summary>
/// Le DBWorker d'une base SQLite : sa version est stockée dans la table DbVersion, créée avec la base.
/// </summary>
public class SqliteDBWorker : DapperDBWorker
{
    /// <summary>
    /// Uses a timeout of 30 when none is given.
    /// </summary>
    public SqliteDBWorker(DbConnectionString cnxString, IServiceProvider serviceProvider)
        : this(cnxString, serviceProvider, 30)
    {
    }

    public SqliteDBWorker(DbConnectionString cnxString, IServiceProvider serviceProvider, int timeOut)
        : base(DatabaseType.Sqlite, cnxString, serviceProvider, timeOut, "main")
    {
    }

    protected override IDbConnection CreateDbConnection(string cnxString) => new SqliteConnection(cnxString);

    protected override Task<IDbConnection> CreateDbConnectionAsync(string cnxString, CancellationToken cancellationToken = default)
    {
        // No connection is opened here; the connection is only created, so the returned task has
        // already completed.
        return Task.FromResult(CreateDbConnection(cnxString));
    }

    protected override DbCommand CreateDbCommand(IDbConnection dbCnx, CommandDefinition command)
    {
        var sqlCmd = (SqliteCommand)dbCnx.CreateCommand();
        sqlCmd.CommandText = command.CommandText;
        sqlCmd.Transaction = (SqliteTransaction?)command.Transaction;
        // Each public property of the parameter object becomes a named parameter, for example new
        // { Id = 3 } adds @Id with the value 3. Null values are sent as DBNull, and a missing
        // parameter object adds no parameters.
        foreach (var property in command.Parameters?.GetType().GetProperties() ?? [])
        {
            sqlCmd.Parameters.AddWithValue("@" + property.Name, property.GetValue(command.Parameters) ?? DBNull.Value);
        }
        return sqlCmd;
    }

    protected override void FillCommandsAfterDbCreated()
    {
        EnqueueCreateDbSqlCommand("CREATE TABLE IF NOT EXISTS DbVersion (Version INTEGER NOT NULL, UpdateDate TEXT NOT NULL)");
        // The NOT EXISTS guard inserts the version-1 row only into an empty table, so running
        // these commands again adds no second row.
        EnqueueCreateDbSqlCommand("INSERT INTO DbVersion (Version, UpdateDate) SELECT 1, datetime('now') WHERE NOT EXISTS (SELECT 1 FROM DbVersion)");
    }

    protected override VersionDb FindDatabaseVersion()
    {
        // Crée la table des versions si la base vient d'être créée.
        CheckDBAvailability();
        // ExecuteScalar returns the first column of the first row, so the version is read from a
        // single row.
        return new VersionDb(ExecuteScalar<int>($"SELECT {DatabaseVersionPropertyName} FROM DbVersion"));
    }

    protected override string FindDatabaseVersionPropertyName() => "Version";

    protected override string FindDatabaseUpdateDatePropertyName() => "UpdateDate";

    protected override bool InternalCompactDatabase(DatabaseShrinkMode shrinkMode, int shrinkTimeOut, TickProgress progress)
    {
        // Any shrink mode other than None runs a full VACUUM with the given timeout. Progress is
        // never reported, and the method returns true in every case.
        if (shrinkMode != DatabaseShrinkMode.None)
        {
            Execute(new CommandDefinition("VACUUM", commandTimeout: shrinkTimeOut));
        }
        return true;
    }

    protected override Task<bool> InternalCompactDatabaseAsync(DatabaseShrinkMode shrinkMode, int shrinkTimeOut, TickProgress progress, CancellationToken cancellationToken = default)
    {
        return Task.FromResult(InternalCompactDatabase(shrinkMode, shrinkTimeOut, progress));
    }
}
