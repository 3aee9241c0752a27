/*
 * Takes the Main database from version 2 to 3: it adds a nullable Email column and fills it in
 * from each name.
 */
namespace GallaTor.Data.Example;

/// <summary>
/// Version 3 : l'adresse e-mail des clients.
/// </summary>
public class Migrate0002To0003 : SqliteUpdater
{
    public Migrate0002To0003(IServiceProvider serviceProvider)
        : base(ExampleDatabases.Main, serviceProvider)
    {
    }

    protected override Task FillSqlCommandsAsync(CancellationToken cancellationToken = default)
    {
        Enqueue("ALTER TABLE Customer ADD COLUMN Email TEXT");
        Enqueue("UPDATE Customer SET Email = lower(replace(Name, ' ', '.')) || '@example.org'", string.Empty, "Adresses e-mail renseignées");
        return Task.CompletedTask;
    }
}
