using System.Text.Json;
using System.Text.Json.Serialization;

namespace GallaTor.Data
{
    /// <summary>
    /// Lit et écrit un <see cref="DBId"/> sous la forme de son code en JSON.
    /// </summary>
    public sealed class DBIdJsonConverter : JsonConverter<DBId>
    {
        public override DBId Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // A JSON null is refused instead of producing a DBId with a null code; DBId.None is
            // written as an empty string.
            return new DBId(reader.GetString() ?? throw new JsonException("A DBId cannot be null."));
        }

        public override void Write(Utf8JsonWriter writer, DBId value, JsonSerializerOptions options)
        {
            writer.WriteStringValue(value.Id);
        }
    }
}
