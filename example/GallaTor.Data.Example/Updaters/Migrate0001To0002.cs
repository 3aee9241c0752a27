/*
 * Takes the Main database from version 1 to 2: it queues the creation of the Customer table and
 * two starting rows.
 */
namespace GallaTor.Data.Example;

/// <summary>
/// Version 2 : la table des clients.
/// </summary>
public class Migrate0001To0002 : SqliteUpdater
{
    public Migrate0001To0002(IServiceProvider serviceProvider)
        : base(ExampleDatabases.Main, serviceProvider)
    {
    }

    protected override Task FillSqlCommandsAsync(CancellationToken cancellationToken = default)
    {
        Enqueue("CREATE TABLE Customer (Id INTEGER PRIMARY KEY, Name TEXT NOT NULL)", "Création de la table Customer");
        // SqlFormat quotes each name and doubles any single quote inside it; the Ids come from the
        // INTEGER PRIMARY KEY.
        Enqueue($"INSERT INTO Customer (Name) VALUES ({SqlFormat("Ada Lovelace")}), ({SqlFormat("Alan Turing")})");
        return Task.CompletedTask;
    }
}
