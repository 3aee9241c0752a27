namespace GallaTor.Data.Example;

/// <summary>
/// Vérifie que la base principale a la version attendue par ce programme.
/// </summary>
public class ExampleDBChecker : BaseDapperDBChecker<SqliteDBWorker>
{
    public ExampleDBChecker(IServiceProvider serviceProvider)
        : base(serviceProvider, ExampleDatabases.Main)
    {
    }
}
