namespace GallaTor.Data;

/// <summary>
/// The settings carried by a database connection string.
/// </summary>
public interface IDbSettings
{
}
