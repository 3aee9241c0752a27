using System.Globalization;

namespace GallaTor.Data.Example;

/// <summary>
/// Base des classes de migration des bases SQLite : chaque migration se termine par la mise à jour de la table DbVersion.
/// </summary>
public abstract class SqliteUpdater : BaseDapperUpdater
{
    protected SqliteUpdater(DBId dbUid, IServiceProvider serviceProvider)
        : base(dbUid, serviceProvider)
    {
    }

    protected override void AddVersionUpdateCommands()
    {
        Enqueue($"UPDATE DbVersion SET Version = {NewVersion}, UpdateDate = datetime('now')");
    }

    protected override string SqlFormat(object data)
    {
        return data switch
        {
            null => "NULL",
            string text => "'" + text.Replace("'", "''", StringComparison.Ordinal) + "'",
            IFormattable value => value.ToString(null, CultureInfo.InvariantCulture),
            _ => SqlFormat(data.ToString()!),
        };
    }
}
