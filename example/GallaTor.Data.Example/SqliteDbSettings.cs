namespace GallaTor.Data.Example;

/// <summary>
/// Les paramètres d'une base SQLite : son fichier.
/// </summary>
public sealed record SqliteDbSettings(string DatabaseFile) : IDbSettings;
