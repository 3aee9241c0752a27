using System.Data;

using GallaTor.Data.Example;

namespace GallaTor.Data.Tests;

/// <summary>
/// Un DBWorker qui garde toutes les connexions qu'il crée.
/// </summary>
public sealed class ConnectionTrackingWorker(DbConnectionString cnxString, IServiceProvider serviceProvider) : SqliteDBWorker(cnxString, serviceProvider)
{
    public List<IDbConnection> Connections { get; } = [];

    /// <summary>
    /// Keeps each connection the base creates, in creation order, so a test can count and inspect
    /// them.
    /// </summary>
    protected override IDbConnection CreateDbConnection(string cnxString)
    {
        IDbConnection dbCnx = base.CreateDbConnection(cnxString);
        Connections.Add(dbCnx);
        return dbCnx;
    }
}
