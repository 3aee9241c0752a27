using System.Text.Json;

using Microsoft.Extensions.Logging;

namespace GallaTor.Logging;

/// <summary>
/// Extensions de journalisation.
/// </summary>
public static class LoggerExtensions
{
    /// <summary>
    /// Convertit un objet (ex: les paramètres d'une commande SQL) en JSON pour la log.
    /// </summary>
    /// <returns>Le JSON de l'objet ; son nom de type s'il ne peut pas être converti.</returns>
    public static string? ConvertToJsonForLog(this ILogger logger, object? value)
    {
        try
        {
            return JsonSerializer.Serialize(value);
        }
        catch (Exception ex) when (ex is NotSupportedException or JsonException or InvalidOperationException)
        {
            return value?.GetType().FullName;
        }
    }
}
