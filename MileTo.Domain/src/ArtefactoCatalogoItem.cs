/*
 * Defines a fixture template (tag, name, category, drop height) and attaches a JSON converter to
 * it, so serializing the type always goes through Read and Write. Read takes either a bare string
 * as the name or an object with listed key spellings, and Write emits PascalCase keys that Read
 * accepts back.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MileTo;

/// <summary>Plantilla de artefacto en subcalculo (config estática).</summary>
[JsonConverter(typeof(ArtefactoCatalogoItemJsonConverter))]
public sealed class ArtefactoCatalogoItem
{
    /// <summary>Identificador en planos (DW12, MDL). No depende del nombre en bd.</summary>
    public string Tag { get; set; } = "";

    public string Nombre { get; set; } = "";

    public string Categoria { get; set; } = "Otro";

    public decimal AlturaBajada { get; set; }
}

/// <summary>Acepta string o objeto { nombre, altura, tag } en subcalculoConfig.json.</summary>
public sealed class ArtefactoCatalogoItemJsonConverter : JsonConverter<ArtefactoCatalogoItem>
{
    /// <summary>
    /// A string token gives a name-only item. Any other token that is not an object gives a default
    /// item. Objects are read property by property until their closing brace.
    /// </summary>
    public override ArtefactoCatalogoItem Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.String)
            return new ArtefactoCatalogoItem { Nombre = reader.GetString() ?? "" };

        var item = new ArtefactoCatalogoItem();
        if (reader.TokenType != JsonTokenType.StartObject)
            return item;

        while (reader.Read())
        {
            if (reader.TokenType == JsonTokenType.EndObject)
                break;
            if (reader.TokenType != JsonTokenType.PropertyName)
                continue;

            var prop = reader.GetString();
            // Moves onto the value. Tag, Nombre and Categoria expect a string or null, and null
            // falls back to the default.
            reader.Read();
            switch (prop)
            {
                case "Tag":
                case "tag":
                    item.Tag = reader.GetString() ?? "";
                    break;
                case "Nombre":
                case "nombre":
                    item.Nombre = reader.GetString() ?? "";
                    break;
                case "Categoria":
                case "categoria":
                    item.Categoria = reader.GetString() ?? "Otro";
                    break;
                case "Altura":
                case "altura":
                case "AlturaBajada":
                case "alturaBajada":
                    // Height may be a JSON number or a numeric string parsed with invariant
                    // culture, so "1.30" becomes 1.30. An unparsable string leaves it at 0.
                    if (reader.TokenType == JsonTokenType.Number)
                        item.AlturaBajada = reader.GetDecimal();
                    else if (decimal.TryParse(reader.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var v))
                        item.AlturaBajada = v;
                    break;
                default:
                    // Skip consumes unknown values, including nested objects and arrays, so the
                    // EndObject check only meets the item's own closing brace.
                    reader.Skip();
                    break;
            }
        }

        return item;
    }

    public override void Write(Utf8JsonWriter writer, ArtefactoCatalogoItem value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        // Blank tags and heights of 0 or less are left out. Reading the output back restores them
        // as "" and 0.
        if (!string.IsNullOrWhiteSpace(value.Tag))
            writer.WriteString("Tag", value.Tag);
        writer.WriteString("Nombre", value.Nombre);
        writer.WriteString("Categoria", value.Categoria);
        if (value.AlturaBajada > 0)
            writer.WriteNumber("AlturaBajada", value.AlturaBajada);
        writer.WriteEndObject();
    }
}
