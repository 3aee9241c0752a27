/*
 * Builds the connection string of a SQLite file from its settings, with the database named after
 * that file.
 */
using Microsoft.Data.Sqlite;

namespace GallaTor.Data.Example;

/// <summary>
/// La chaîne de connexion d'une base SQLite.
/// </summary>
public class SqliteConnectionString : DbConnectionString
{
    private readonly SqliteDbSettings _settings;

    public SqliteConnectionString(SqliteDbSettings settings)
        : base(settings)
    {
        _settings = settings;
        // For example, data/example.db gives the database name example.
        SetDatabaseName(Path.GetFileNameWithoutExtension(settings.DatabaseFile));
    }

    protected override string InternalGetConnectionString(bool secured)
    {
        // The secured flag does not change the result: only the file path is set.
        return new SqliteConnectionStringBuilder { DataSource = _settings.DatabaseFile }.ToString();
    }
}
