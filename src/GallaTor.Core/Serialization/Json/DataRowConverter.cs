using System.Data;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GallaTor.Text.Json.Converters;

/// <summary>
/// Un convertisseur Json personnalisé pour les objets <see cref="System.Data.DataRow"/>.
/// </summary>
public class DataRowConverter : JsonConverter<DataRow>
{
    /// <summary>
    /// La lecture d'une représentation JSON en instance <see cref="System.Data.DataRow"/> n'est pas prise en charge.
    /// </summary>
    /// <param name="reader">Le lecteur Json.</param>
    /// <param name="typeToConvert">Le type à convertir.</param>
    /// <param name="options">les options du convertisseur.</param>
    /// <returns>Ne retourne jamais : une exception est levée.</returns>
    public override DataRow Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Il fut impossible de convertir une chaine de caractère en une DataRow.
        // Cela fut presque fonctionnel ... sauf dans le cas où il existe plusieurs colonnes portant le même nom (ex: jointures multiples).
        throw new NotSupportedException();
    }

    /// <summary>
    /// Ecrit la conversion en représentation Json de l'objet <see cref="System.Data.DataRow"/>.
    /// </summary>
    /// <param name="writer">Le modèle d'écriture Json.</param>
    /// <param name="dr">L'objet <see cref="System.Data.DataRow"/> à convertir.</param>
    /// <param name="options">Les options de sérialisation Json.</param>
    public override void Write(Utf8JsonWriter writer, DataRow dr, JsonSerializerOptions options)
    {
        // A row without a table has no column names to write. Throwing before WriteStartObject
        // means no half-written object is left in the output.
        var dt = dr.Table ?? throw new JsonException("The DataRow does not belong to a DataTable.");
        writer.WriteStartObject();

        // On écrit les valeurs souhaitées seulement.
        foreach (DataColumn dc in dt.Columns)
        {
            // Values are converted with ToString() in the current culture, so numbers and dates
            // follow it. For example, 1.5 may become "1,5".
            var valeur = dr[dc];
            // Database NULLs arrive as DBNull.Value, whose ToString() is an empty string. Both
            // null forms are written as JSON null so they are not confused with "".
            if (valeur is null || valeur == DBNull.Value)
            {
                writer.WriteNull(dc.ColumnName);
            }
            else
            {
                // Toutes les valeurs sont écrites comme des chaînes, même les types scalaires:
                // {"Id":"123","Code":"DB Server Main","Valid":"true"}
                writer.WriteString(dc.ColumnName, valeur.ToString());
            }
        }
        writer.WriteEndObject();
    }
}
