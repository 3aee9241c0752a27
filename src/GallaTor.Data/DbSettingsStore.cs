namespace GallaTor.Data
{
    /// <summary>
    /// Conserve les paramètres de chaque base de données enregistrée dans le <see cref="DBStore"/>.
    /// </summary>
    public sealed class DbSettingsStore : IDbSettingsStore
    {
        readonly Dictionary<DBId, IDbSettings> _dbSettings = [];

        public void StoreDbSettings(DBId dbUid, IDbSettings dbSettings)
        {
            // Storing again under the same id replaces the earlier settings instead of throwing as
            // Add would.
            _dbSettings[dbUid] = dbSettings;
        }
    }
}
