using GallaTor.Data.Startup;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace GallaTor.Data.Example;

/// <summary>
/// Migre une base SQLite à la dernière version, la vérifie, puis lit ses clients avec un DBWorker en lecture seule.
/// Usage : dotnet run --project example/GallaTor.Data.Example -- &lt;fichier de base de données&gt;
/// </summary>
public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        string databaseFile = args.Length > 0 ? args[0] : "example.db";

        using ILoggerFactory loggerFactory = LoggerFactory.Create(builder => builder
            .AddSimpleConsole(options => options.SingleLine = true)
            .SetMinimumLevel(LogLevel.Warning));
        using ServiceProvider services = new ServiceCollection().AddExampleServices(loggerFactory).BuildServiceProvider();

        var dbStore = services.GetRequiredService<IDbStore>();
        dbStore.RegisterDB<SqliteDBWorker, ExampleDBChecker>(ExampleDatabases.Main, new SqliteConnectionString(new SqliteDbSettings(databaseFile)));

        MigrationResult result = await new ExampleDBMigrator(services).MigrateAsync();
        Console.WriteLine($"Migration : {result}");

        using (IDapperDBChecker checker = dbStore.NewChecker(ExampleDatabases.Main))
        {
            Console.WriteLine($"Vérification de la base (version {checker.CurrentDatabaseVersion}) : {(checker.CheckDatabase() ? "OK" : "ERREUR")}");
        }

        using var reader = dbStore.NewSelectOnlyWorker<SqliteDBWorker>(ExampleDatabases.Main);
        foreach (var customer in reader.Query("SELECT Id, Name, Email FROM Customer ORDER BY Id"))
        {
            Console.WriteLine($"Client {customer.Id} : {customer.Name} <{customer.Email}>");
        }

        try
        {
            reader.Execute("DELETE FROM Customer");
        }
        catch (NotAllowedSqlOperationException ex)
        {
            Console.WriteLine($"Ecriture refusée par le DBWorker en lecture seule : {ex.SqlStatement} ({ex.CallingMethodName})");
        }

        return result is MigrationResult.MigrationSuccess or MigrationResult.AllUpToDate ? 0 : 1;
    }

    /// <summary>
    /// Les services de l'application : journalisation, paramètres et magasin des bases de données, migrations et Dapper.
    /// </summary>
    /// <param name="assemblyNameFilters">Les assemblies où chercher les classes de migration (par défaut, toutes celles du dossier du programme).</param>
    public static IServiceCollection AddExampleServices(this IServiceCollection services, ILoggerFactory loggerFactory, params string[] assemblyNameFilters)
    {
        return services
            .AddSingleton(loggerFactory)
            .AddLogging()
            .AddSingleton<IDbSettingsStore, DbSettingsStore>()
            .AddSingleton<IDbStore, DBStore>()
            .RegisterDBMigration(loggerFactory, assemblyNameFilters)
            .SetupDapper(loggerFactory);
    }
}
