namespace GallaTor.Data.Common;

/// <summary>
/// Constantes partagées par les composants d'accès aux données.
/// </summary>
public static class DataConstants
{
    /// <summary>
    /// Début d'une commande de copie massive placée dans une file de commandes SQL :
    /// le mot-clé, le séparateur, puis les paramètres de la copie en JSON.
    /// </summary>
    public const string BulkCopyKeyword = "#BULKCOPY#";

    /// <summary>
    /// Sépare le mot-clé des paramètres JSON : un caractère de contrôle, que le JSON écrit toujours échappé.
    /// </summary>
    public const char Separator = '\u001F';
}
