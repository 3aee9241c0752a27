using GallaTor.Data.Example;

namespace GallaTor.Data.Tests;

/// <summary>
/// La chaîne de connexion SQLite de l'exemple, sans pool de connexions, avec un serveur de base de données si donné.
/// </summary>
public sealed class TestConnectionString : SqliteConnectionString
{
    public TestConnectionString(SqliteDbSettings settings, string server = "", int port = 0)
        : base(settings)
    {
        SetDBServerName(server);
        SetDBServerPort(port);
    }

    public static bool Parse(string? value) => ParseBool(value);

    /// <summary>
    /// With pooling off, closing the connection really closes it, so a TEMP table is gone once the
    /// session ends.
    /// </summary>
    protected override string InternalGetConnectionString(bool secured) => base.InternalGetConnectionString(secured) + ";Pooling=False";
}
