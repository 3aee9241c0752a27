using System.Globalization;
using System.Text.RegularExpressions;

namespace GallaTor.Extensions;

/// <summary>
/// Extensions des chaînes de caractères.
/// </summary>
public static partial class StringExtensions
{
    /// <summary>
    /// Formate la chaîne avec la culture invariante.
    /// </summary>
    public static string ToFormatInvariant(this string format, params object?[] args)
    {
        return string.Format(CultureInfo.InvariantCulture, format, args);
    }

    /// <summary>
    /// Met le texte sur une seule ligne (ex: une commande SQL pour la log) : chaque suite de blancs devient un espace.
    /// </summary>
    public static string Flatten(this string text)
    {
        return Whitespaces().Replace(text, " ").Trim();
    }

    [GeneratedRegex(@"\s+", RegexOptions.CultureInvariant)]
    private static partial Regex Whitespaces();
}
