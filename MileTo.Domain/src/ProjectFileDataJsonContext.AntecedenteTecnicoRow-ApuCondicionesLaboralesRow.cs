/*
 * Supplies System.Text.Json metadata for two row types inside the serializer context.
 * AntecedenteTecnicoRowPropInit builds sixteen property descriptors for AntecedenteTecnicoRow,
 * each reading and writing one property through a static delegate.
 * AntecedenteTecnicoRowSerializeHandler writes the same properties, in the same order, straight to
 * a Utf8JsonWriter. For ApuCondicionesLaboralesRow, a cached accessor asks Options for the type
 * info, and Create_ApuCondicionesLaboralesRow builds that info unless a runtime custom converter
 * takes over. The parts share the context's Options, the PropName_ name constants and the cache
 * field _ApuCondicionesLaboralesRow.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace MileTo;

public sealed partial class ProjectFileDataJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
{
    /// <summary>
    /// Returns one JsonPropertyInfo per public instance property of AntecedenteTecnicoRow, bound to
    /// the given options. Each getter and setter casts the untyped object to AntecedenteTecnicoRow,
    /// so a descriptor only works on instances of that type. JsonPropertyName is null in every
    /// entry, so the JSON name comes from PropertyName after any naming policy in the options is
    /// applied. The array order is the property order the serializer uses, and it matches the order
    /// of writes in AntecedenteTecnicoRowSerializeHandler.
    /// </summary>
    private static JsonPropertyInfo[] AntecedenteTecnicoRowPropInit(JsonSerializerOptions options)
    {
        // The length 16 must equal the number of slots filled below. Every index from 0 to 15 is
        // assigned exactly once, so no slot is left null.
        var properties = new JsonPropertyInfo[16];

        // String property Id. The setter's null-forgiving operator only silences the compiler and
        // does not block a null at runtime. AttributeProviderFactory looks up the property by name
        // and by its exact string type, with no index parameters, so attributes can be read when
        // they are needed.
        properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(AntecedenteTecnicoRow),
            Converter = null,
            Getter = static obj => ((AntecedenteTecnicoRow)obj).Id,
            Setter = static (obj, value) => ((AntecedenteTecnicoRow)obj).Id = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Id",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(AntecedenteTecnicoRow).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
        });
        // Marking Id as non-nullable for get and set only matters when the options turn on
        // RespectNullableAnnotations. In that case a null read from JSON, or a null returned by
        // the getter, makes the serializer throw. Otherwise these flags change nothing.
        properties[0].IsGetNullable = false;
        properties[0].IsSetNullable = false;

        // Tipo follows the same pattern as Id: a string with non-nullable flags, enforced only
        // under RespectNullableAnnotations.
        properties[1] = JsonMetadataServices.CreatePropertyInfo<string>(options, new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(AntecedenteTecnicoRow),
            Converter = null,
            Getter = static obj => ((AntecedenteTecnicoRow)obj).Tipo,
            Setter = static (obj, value) => ((AntecedenteTecnicoRow)obj).Tipo = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Tipo",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(AntecedenteTecnicoRow).GetProperty("Tipo", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
        });
        properties[1].IsGetNullable = false;
        properties[1].IsSetNullable = false;

        // Codigo, a string, built and flagged like Id.
        properties[2] = JsonMetadataServices.CreatePropertyInfo<string>(options, new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(AntecedenteTecnicoRow),
            Converter = null,
            Getter = static obj => ((AntecedenteTecnicoRow)obj).Codigo,
            Setter = static (obj, value) => ((AntecedenteTecnicoRow)obj).Codigo = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Codigo",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(AntecedenteTecnicoRow).GetProperty("Codigo", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
        });
        properties[2].IsGetNullable = false;
        properties[2].IsSetNullable = false;

        // Revision is held as a string, so JSON must give it as a string value and not as a
        // number.
        properties[3] = JsonMetadataServices.CreatePropertyInfo<string>(options, new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(AntecedenteTecnicoRow),
            Converter = null,
            Getter = static obj => ((AntecedenteTecnicoRow)obj).Revision,
            Setter = static (obj, value) => ((AntecedenteTecnicoRow)obj).Revision = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Revision",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(AntecedenteTecnicoRow).GetProperty("Revision", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
        });
        properties[3].IsGetNullable = false;
        properties[3].IsSetNullable = false;

        // Descripcion, a string with the same non-nullable get and set flags.
        properties[4] = JsonMetadataServices.CreatePropertyInfo<string>(options, new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(AntecedenteTecnicoRow),
            Converter = null,
            Getter = static obj => ((AntecedenteTecnicoRow)obj).Descripcion,
            Setter = static (obj, value) => ((AntecedenteTecnicoRow)obj).Descripcion = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Descripcion",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(AntecedenteTecnicoRow).GetProperty("Descripcion", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
        });
        properties[4].IsGetNullable = false;
        properties[4].IsSetNullable = false;

        // Disciplina, the last string before the date and bool properties.
        properties[5] = JsonMetadataServices.CreatePropertyInfo<string>(options, new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(AntecedenteTecnicoRow),
            Converter = null,
            Getter = static obj => ((AntecedenteTecnicoRow)obj).Disciplina,
            Setter = static (obj, value) => ((AntecedenteTecnicoRow)obj).Disciplina = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Disciplina",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(AntecedenteTecnicoRow).GetProperty("Disciplina", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
        });
        properties[5].IsGetNullable = false;
        properties[5].IsSetNullable = false;

        // FechaDocumento is a DateTime, a value type. It takes no nullable flags because it can
        // never be null, and reading JSON null into it fails.
        properties[6] = JsonMetadataServices.CreatePropertyInfo<global::System.DateTime>(options, new JsonPropertyInfoValues<global::System.DateTime>
        {
            // Converter and NumberHandling are null, so the default DateTime converter from the
            // options is used, and it expects an ISO 8601 string.
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(AntecedenteTecnicoRow),
            Converter = null,
            Getter = static obj => ((AntecedenteTecnicoRow)obj).FechaDocumento,
            Setter = static (obj, value) => ((AntecedenteTecnicoRow)obj).FechaDocumento = value,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "FechaDocumento",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(AntecedenteTecnicoRow).GetProperty("FechaDocumento", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.DateTime), global::System.Array.Empty<global::System.Type>(), null),
        });

        // Indexes 7 through 11 are bool properties, and each maps to a JSON true or false. JSON
        // null or a quoted string fails to read unless the options or a converter allow it.
        properties[7] = JsonMetadataServices.CreatePropertyInfo<bool>(options, new JsonPropertyInfoValues<bool>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(AntecedenteTecnicoRow),
            Converter = null,
            Getter = static obj => ((AntecedenteTecnicoRow)obj).EsVigente,
            Setter = static (obj, value) => ((AntecedenteTecnicoRow)obj).EsVigente = value,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "EsVigente",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(AntecedenteTecnicoRow).GetProperty("EsVigente", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
        });

        // IncluidoEnAlcance, a bool at index 8.
        properties[8] = JsonMetadataServices.CreatePropertyInfo<bool>(options, new JsonPropertyInfoValues<bool>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(AntecedenteTecnicoRow),
            Converter = null,
            Getter = static obj => ((AntecedenteTecnicoRow)obj).IncluidoEnAlcance,
            Setter = static (obj, value) => ((AntecedenteTecnicoRow)obj).IncluidoEnAlcance = value,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "IncluidoEnAlcance",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(AntecedenteTecnicoRow).GetProperty("IncluidoEnAlcance", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
        });

        // EsExclusion, a bool at index 9.
        properties[9] = JsonMetadataServices.CreatePropertyInfo<bool>(options, new JsonPropertyInfoValues<bool>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(AntecedenteTecnicoRow),
            Converter = null,
            Getter = static obj => ((AntecedenteTecnicoRow)obj).EsExclusion,
            Setter = static (obj, value) => ((AntecedenteTecnicoRow)obj).EsExclusion = value,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "EsExclusion",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(AntecedenteTecnicoRow).GetProperty("EsExclusion", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
        });

        // EsSupuesto, a bool at index 10.
        properties[10] = JsonMetadataServices.CreatePropertyInfo<bool>(options, new JsonPropertyInfoValues<bool>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(AntecedenteTecnicoRow),
            Converter = null,
            Getter = static obj => ((AntecedenteTecnicoRow)obj).EsSupuesto,
            Setter = static (obj, value) => ((AntecedenteTecnicoRow)obj).EsSupuesto = value,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "EsSupuesto",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(AntecedenteTecnicoRow).GetProperty("EsSupuesto", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
        });

        // EsPendienteMandante, the last bool at index 11. After it the strings resume.
        properties[11] = JsonMetadataServices.CreatePropertyInfo<bool>(options, new JsonPropertyInfoValues<bool>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(AntecedenteTecnicoRow),
            Converter = null,
            Getter = static obj => ((AntecedenteTecnicoRow)obj).EsPendienteMandante,
            Setter = static (obj, value) => ((AntecedenteTecnicoRow)obj).EsPendienteMandante = value,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "EsPendienteMandante",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(AntecedenteTecnicoRow).GetProperty("EsPendienteMandante", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
        });

        // ResponsableRevision, a string flagged non-nullable like the strings at indexes 0 to 5.
        properties[12] = JsonMetadataServices.CreatePropertyInfo<string>(options, new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(AntecedenteTecnicoRow),
            Converter = null,
            Getter = static obj => ((AntecedenteTecnicoRow)obj).ResponsableRevision,
            Setter = static (obj, value) => ((AntecedenteTecnicoRow)obj).ResponsableRevision = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "ResponsableRevision",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(AntecedenteTecnicoRow).GetProperty("ResponsableRevision", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
        });
        properties[12].IsGetNullable = false;
        properties[12].IsSetNullable = false;

        // Notas, a string with the same non-nullable flags.
        properties[13] = JsonMetadataServices.CreatePropertyInfo<string>(options, new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(AntecedenteTecnicoRow),
            Converter = null,
            Getter = static obj => ((AntecedenteTecnicoRow)obj).Notas,
            Setter = static (obj, value) => ((AntecedenteTecnicoRow)obj).Notas = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Notas",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(AntecedenteTecnicoRow).GetProperty("Notas", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
        });
        properties[13].IsGetNullable = false;
        properties[13].IsSetNullable = false;

        // RutaArchivo, stored and round-tripped as a plain string. Nothing here checks or changes
        // its contents.
        properties[14] = JsonMetadataServices.CreatePropertyInfo<string>(options, new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(AntecedenteTecnicoRow),
            Converter = null,
            Getter = static obj => ((AntecedenteTecnicoRow)obj).RutaArchivo,
            Setter = static (obj, value) => ((AntecedenteTecnicoRow)obj).RutaArchivo = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "RutaArchivo",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(AntecedenteTecnicoRow).GetProperty("RutaArchivo", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
        });
        properties[14].IsGetNullable = false;
        properties[14].IsSetNullable = false;

        // RegistradoEn, a second DateTime, handled like FechaDocumento with no nullable flags.
        properties[15] = JsonMetadataServices.CreatePropertyInfo<global::System.DateTime>(options, new JsonPropertyInfoValues<global::System.DateTime>
        {
            // As at index 6, the default DateTime handling from the options applies here.
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(AntecedenteTecnicoRow),
            Converter = null,
            Getter = static obj => ((AntecedenteTecnicoRow)obj).RegistradoEn,
            Setter = static (obj, value) => ((AntecedenteTecnicoRow)obj).RegistradoEn = value,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "RegistradoEn",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(AntecedenteTecnicoRow).GetProperty("RegistradoEn", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.DateTime), global::System.Array.Empty<global::System.Type>(), null),
        });

        // The caller receives the array in index order. Reordering entries changes the property
        // order the metadata path sees, and it then no longer matches the fast-path writer.
        return properties;
    }

    /// <summary>
    /// Writes AntecedenteTecnicoRow directly, without going through the per-property descriptors.
    /// That is why it uses the fixed PropName_ constants and not names derived from a naming
    /// policy. The output is one JSON object holding all sixteen properties in descriptor order.
    /// </summary>
    private void AntecedenteTecnicoRowSerializeHandler(Utf8JsonWriter writer, AntecedenteTecnicoRow? value)
    {
        // A null row becomes a JSON null literal and not an empty object, so the matching read
        // gives back null.
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        // Every property is written unconditionally. Nothing is skipped for being null or default,
        // because no ignore conditions are set above.
        writer.WriteStartObject();
        // When a string property such as Id holds null, WriteString writes a JSON null for that
        // name. The non-nullable flags are not checked on this path.
        writer.WriteString(PropName_Id, value.Id);
        writer.WriteString(PropName_Tipo, value.Tipo);
        writer.WriteString(PropName_Codigo, value.Codigo);
        writer.WriteString(PropName_Revision, value.Revision);
        writer.WriteString(PropName_Descripcion, value.Descripcion);
        // Through Disciplina the order matches descriptor indexes 0 to 5, which keeps the output
        // the same as the metadata path.
        writer.WriteString(PropName_Disciplina, value.Disciplina);
        // WriteString with a DateTime writes the value as an ISO 8601 extended string. The kind of
        // the DateTime decides whether a Z or an offset is added.
        writer.WriteString(PropName_FechaDocumento, value.FechaDocumento);
        // The five bool flags, at indexes 7 to 11, are written as the literals true or false.
        writer.WriteBoolean(PropName_EsVigente, value.EsVigente);
        writer.WriteBoolean(PropName_IncluidoEnAlcance, value.IncluidoEnAlcance);
        writer.WriteBoolean(PropName_EsExclusion, value.EsExclusion);
        writer.WriteBoolean(PropName_EsSupuesto, value.EsSupuesto);
        writer.WriteBoolean(PropName_EsPendienteMandante, value.EsPendienteMandante);
        // The remaining strings follow in order. A null value becomes JSON null, just as for Id.
        writer.WriteString(PropName_ResponsableRevision, value.ResponsableRevision);
        writer.WriteString(PropName_Notas, value.Notas);
        writer.WriteString(PropName_RutaArchivo, value.RutaArchivo);
        // RegistradoEn is written in the same ISO 8601 format as FechaDocumento, so both dates
        // read back through the default converter.
        writer.WriteString(PropName_RegistradoEn, value.RegistradoEn);
        // Closes the object opened above. Each WriteStartObject must pair with this call, or the
        // writer's output is left unfinished.
        writer.WriteEndObject();
    }

    /// <summary>
    /// Typed accessor for ApuCondicionesLaboralesRow metadata. On first use it asks
    /// Options.GetTypeInfo, which resolves through this context, and then caches the cast result in
    /// _ApuCondicionesLaboralesRow. Later calls return the cached instance. The cast holds because
    /// the info is requested for exactly this type.
    /// </summary>
    public JsonTypeInfo<ApuCondicionesLaboralesRow> ApuCondicionesLaboralesRow
    {
        get => _ApuCondicionesLaboralesRow ??= (JsonTypeInfo<ApuCondicionesLaboralesRow>)Options.GetTypeInfo(typeof(ApuCondicionesLaboralesRow));
    }

    /// <summary>
    /// Builds the type info for ApuCondicionesLaboralesRow against the given options. If the
    /// options carry a custom converter for this type at runtime, the info produced for that
    /// converter is used as is, and the object metadata below is skipped.
    /// </summary>
    private JsonTypeInfo<ApuCondicionesLaboralesRow> Create_ApuCondicionesLaboralesRow(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<ApuCondicionesLaboralesRow>(options, out JsonTypeInfo<ApuCondicionesLaboralesRow> jsonTypeInfo))
        {
            // The row is created with its parameterless constructor, so properties are set one at
            // a time after construction. The constructor-parameter initializer is null because no
            // parameterized constructor is used.
            JsonObjectInfoValues<ApuCondicionesLaboralesRow> objectInfo = new()
            {
                ObjectCreator = static () => new ApuCondicionesLaboralesRow(),
                ObjectWithParameterizedConstructorCreator = null,
                PropertyMetadataInitializer = _ => ApuCondicionesLaboralesRowPropInit(options),
                ConstructorParameterMetadataInitializer = null,
                ConstructorAttributeProviderFactory = static () => typeof(ApuCondicionesLaboralesRow).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                SerializeHandler = ApuCondicionesLaboralesRowSerializeHandler
            };

            // Turns the description into a JsonTypeInfo registered with these options.
            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<ApuCondicionesLaboralesRow>(options, objectInfo);
            // The default here is null, so this type sets no number handling of its own and the
            // setting in the options applies.
            jsonTypeInfo.NumberHandling = default;
        }

        // Records this context as the source of the info on both branches, including the
        // custom-converter branch. A JsonTypeInfo from either path therefore reports the same
        // resolver.
        jsonTypeInfo.OriginatingResolver = this;
        // Returns either the converter-based info or the object metadata built above.
        return jsonTypeInfo;
    }
}
