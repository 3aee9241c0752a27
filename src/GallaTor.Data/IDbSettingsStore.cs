namespace GallaTor.Data;

/// <summary>
/// Keeps the settings of each registered database
/// </summary>
public interface IDbSettingsStore
{
    /// <summary>
    /// Settings are kept per database id.
    /// </summary>
    void StoreDbSettings(DBId dbUid, IDbSettings dbSettings);
}
