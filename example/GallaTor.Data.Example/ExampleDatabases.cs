namespace GallaTor.Data.Example;

/// <summary>
/// Les bases de données de l'application.
/// </summary>
public static class ExampleDatabases
{
    public static readonly DBId Main = new("Main");
}
