namespace GallaTor.Data;

/// <summary>
/// Les paramètres de base pour une opération de transfert massif de données.
/// </summary>
public class BaseBulkCopyParams
{
    /// <summary>
    /// Obtient le nom de la table de destination pour la copie massive.
    /// </summary>
    /// <remarks>Requis. Spécifie la table cible où les données seront insérées.</remarks>
    public required string DestinationTableName { get; set; }

    /// <summary>
    /// Le temps d'attente maximal durant le bulk insert en seconde.
    /// </summary>
    /// <remarks>30s par défaut.</remarks>
    public int TimeOut { get; set; } = 30;

    /// <summary>
    /// Le nombre d'enregistrements de données dans un lot.
    /// </summary>
    /// <remarks>Requis.</remarks>
    public required int BatchSize { get; set; }

    /// <summary>
    /// Le nombre d'enregistrements traités après lesquels l'événement <see cref="GallaTor.Data.DapperDBWorker.BulkCopyWriteToServerOperationStepProgression"/> devrait être généré.
    /// </summary>
    /// <remarks>Requis.</remarks>
    public required int NotifyAfter { get; set; }
}
