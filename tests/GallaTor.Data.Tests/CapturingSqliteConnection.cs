using System.Data.Common;

using Microsoft.Data.Sqlite;

namespace GallaTor.Data.Tests;

/// <summary>
/// Une connexion SQLite en mémoire qui garde les paramètres créés par ses commandes.
/// </summary>
public sealed class CapturingSqliteConnection() : SqliteConnection("Data Source=:memory:")
{
    public List<DbParameter> CreatedParameters { get; } = [];

    /// <summary>
    /// Every command built on this connection goes through here, including Dapper's, so each
    /// parameter it creates is captured.
    /// </summary>
    protected override DbCommand CreateDbCommand() => new CapturingCommand(this);

    /// <summary>
    /// Starts with no command text; the caller sets it.
    /// </summary>
    private sealed class CapturingCommand(CapturingSqliteConnection connection) : SqliteCommand(null, connection)
    {
        protected override DbParameter CreateDbParameter()
        {
            DbParameter parameter = base.CreateDbParameter();
            connection.CreatedParameters.Add(parameter);
            return parameter;
        }
    }
}
