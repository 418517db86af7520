/*
 * Supplies System.Text.Json metadata for the row types PartidaApuVinculoRow,
 * PartidaChangeTimelineRow and PartidaWorkflowRow as one part of a partial serializer context. For
 * PartidaChangeTimelineRow and PartidaWorkflowRow, a cached public property asks the options for
 * the type's JsonTypeInfo. A Create_ method builds that info from a parameterless constructor, a
 * property initializer that runs only when first needed, and a direct write handler, then records
 * this context as its origin. Each PropInit method describes properties through typed getters,
 * setters and nullability flags, while each SerializeHandler method writes the same properties
 * straight to a Utf8JsonWriter. When a property is added, renamed or retyped, both its descriptor
 * and its handler line must change together.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MileTo;

public sealed partial class ProjectFileDataJsonContext : JsonSerializerContext, System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver {

    /// <summary>
    /// Builds the four property descriptors for PartidaApuVinculoRow in the order ItemId, ApuId,
    /// Modo, ActualizadoEn. The serializer calls this only when it first needs the type's
    /// properties, and the array order is the order metadata-driven writing keeps.
    /// </summary>
    private static System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] PartidaApuVinculoRowPropInit(System.Text.Json.JsonSerializerOptions options)
    {
        // The array length matches the number of descriptors filled below. A new property needs
        // both a larger count and a new slot, or the extra assignment throws
        // IndexOutOfRangeException.
        System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new System.Text.Json.Serialization.Metadata.JsonPropertyInfo[4];

        // Each descriptor pairs a cast-based getter and setter with the property's name.
        // JsonPropertyName stays null, so the JSON name comes from PropertyName after any naming
        // policy in the options. AttributeProviderFactory waits until attributes are requested
        // before doing its reflection lookup, which matches a public or non-public instance
        // property of exactly type string with no index parameters.
        System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info0 = new()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(PartidaApuVinculoRow),
            Converter = null,
            Getter = static obj => ((PartidaApuVinculoRow)obj).ItemId,
            Setter = static (obj, value) => ((PartidaApuVinculoRow)obj).ItemId = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "ItemId",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(PartidaApuVinculoRow).GetProperty("ItemId", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(string), System.Array.Empty<System.Type>(), null),
        };
        // CreatePropertyInfo turns the descriptor into a JsonPropertyInfo bound to these options.
        // Converter is null, so the converter for string is resolved from the same options.
        properties[0] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
        // These two flags mark ItemId as non-nullable for both reading and writing. When the
        // options tell the serializer to respect nullable annotations, a null going into or out of
        // this property through metadata is rejected. Otherwise the flags have no effect.
        properties[0].IsGetNullable = false;
        properties[0].IsSetNullable = false;

        System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info1 = new()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(PartidaApuVinculoRow),
            Converter = null,
            Getter = static obj => ((PartidaApuVinculoRow)obj).ApuId,
            Setter = static (obj, value) => ((PartidaApuVinculoRow)obj).ApuId = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "ApuId",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(PartidaApuVinculoRow).GetProperty("ApuId", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(string), System.Array.Empty<System.Type>(), null),
        };
        properties[1] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
        properties[1].IsGetNullable = false;
        properties[1].IsSetNullable = false;

        System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info2 = new()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(PartidaApuVinculoRow),
            Converter = null,
            Getter = static obj => ((PartidaApuVinculoRow)obj).Modo,
            Setter = static (obj, value) => ((PartidaApuVinculoRow)obj).Modo = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Modo",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(PartidaApuVinculoRow).GetProperty("Modo", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(string), System.Array.Empty<System.Type>(), null),
        };
        properties[2] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info2);
        properties[2].IsGetNullable = false;
        properties[2].IsSetNullable = false;

        // ActualizadoEn is a DateTime value type, so the null-forgiving operator in its setter
        // changes nothing.
        System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<System.DateTime> info3 = new()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(PartidaApuVinculoRow),
            Converter = null,
            Getter = static obj => ((PartidaApuVinculoRow)obj).ActualizadoEn,
            Setter = static (obj, value) => ((PartidaApuVinculoRow)obj).ActualizadoEn = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "ActualizadoEn",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(PartidaApuVinculoRow).GetProperty("ActualizadoEn", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(System.DateTime), System.Array.Empty<System.Type>(), null),
        };
        // The string slots set nullability flags, but this slot does not, because a DateTime can
        // never hold null.
        properties[3] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<System.DateTime>(options, info3);
        return properties;
    }
    /// <summary>
    /// Writes a PartidaApuVinculoRow directly as a JSON object with four members, in the same order
    /// as the descriptor array. It names members through the PropName_ fields rather than the
    /// descriptors, so a rename in one place has to be repeated in the other.
    /// </summary>
    private void PartidaApuVinculoRowSerializeHandler(System.Text.Json.Utf8JsonWriter writer, PartidaApuVinculoRow? value)
    {
        // A null row becomes the JSON literal null rather than an empty object, and nothing else
        // is written.
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        // WriteString writes a null string as a JSON null member. As a result, the non-nullable
        // flags on the string descriptors are not checked on this path.
        writer.WriteStartObject();
        writer.WriteString(PropName_ItemId, value.ItemId);
        writer.WriteString(PropName_ApuId, value.ApuId);
        writer.WriteString(PropName_Modo, value.Modo);
        // The DateTime overload of WriteString writes ActualizadoEn as quoted ISO 8601 text, the
        // form the default DateTime converter reads back.
        writer.WriteString(PropName_ActualizadoEn, value.ActualizadoEn);
        writer.WriteEndObject();
    }

    /// <summary>
    /// Returns the PartidaChangeTimelineRow type info. It is fetched through Options.GetTypeInfo on
    /// first use and kept in _PartidaChangeTimelineRow for later calls.
    /// </summary>
    public System.Text.Json.Serialization.Metadata.JsonTypeInfo<PartidaChangeTimelineRow> PartidaChangeTimelineRow
    {
        // The lookup runs only while the field is null. The cast to the generic JsonTypeInfo holds
        // because GetTypeInfo is asked for exactly this type.
        get => _PartidaChangeTimelineRow ?? (_PartidaChangeTimelineRow = (System.Text.Json.Serialization.Metadata.JsonTypeInfo<PartidaChangeTimelineRow>) Options.GetTypeInfo(typeof(PartidaChangeTimelineRow)));
    }

    /// <summary>
    /// Builds the type info for PartidaChangeTimelineRow against the given options. On the object
    /// path, instances come from the parameterless constructor and are filled through the setters
    /// declared in PartidaChangeTimelineRowPropInit.
    /// </summary>
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<PartidaChangeTimelineRow> Create_PartidaChangeTimelineRow(System.Text.Json.JsonSerializerOptions options)
    {
        // When this call succeeds, the info it returned is used unchanged. None of the object
        // metadata or the write handler below is attached in that case.
        if (!TryGetTypeInfoForRuntimeCustomConverter<PartidaChangeTimelineRow>(options, out System.Text.Json.Serialization.Metadata.JsonTypeInfo<PartidaChangeTimelineRow> jsonTypeInfo))
        {
            // PropertyMetadataInitializer ignores its context argument and captures options. The
            // property list is therefore built from the same options as the object info, and only
            // when the serializer first asks for it.
            System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<PartidaChangeTimelineRow> info = new()
            {
                ObjectCreator = static () => new PartidaChangeTimelineRow(),
                PropertyMetadataInitializer = _ => PartidaChangeTimelineRowPropInit(options),
                ConstructorAttributeProviderFactory = static () => typeof(PartidaChangeTimelineRow).GetConstructor(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, System.Array.Empty<System.Type>()),
                SerializeHandler = PartidaChangeTimelineRowSerializeHandler
            };

            // CreateObjectInfo combines the creator, the lazy property list and the direct handler
            // into a single JsonTypeInfo for these options.
            jsonTypeInfo = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<PartidaChangeTimelineRow>(options, info);
            // A null NumberHandling leaves the choice to the options. This matters for
            // DeltaCostoUf whenever it is read or written through metadata.
            jsonTypeInfo.NumberHandling = null;
        }
        // Both branches set OriginatingResolver to this context, so the returned info reports this
        // context as the resolver that produced it.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    /// <summary>
    /// Lists nine descriptors for PartidaChangeTimelineRow in the order Id, ItemId, Fecha, Usuario,
    /// Campo, ValorAnterior, ValorNuevo, DeltaCostoUf, Origen. The seven string entries carry
    /// non-nullable flags, and the DateTime and decimal entries carry none.
    /// </summary>
    private static System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] PartidaChangeTimelineRowPropInit(System.Text.Json.JsonSerializerOptions options)
    {
        // The length of nine equals the number of slots filled below. Indices 0 through 8 must
        // each be assigned exactly once.
        System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new System.Text.Json.Serialization.Metadata.JsonPropertyInfo[9];

        System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info0 = new()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(PartidaChangeTimelineRow),
            Converter = null,
            Getter = static obj => ((PartidaChangeTimelineRow)obj).Id,
            Setter = static (obj, value) => ((PartidaChangeTimelineRow)obj).Id = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Id",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(PartidaChangeTimelineRow).GetProperty("Id", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(string), System.Array.Empty<System.Type>(), null),
        };
        properties[0] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
        properties[0].IsGetNullable = false;
        properties[0].IsSetNullable = false;

        System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info1 = new()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(PartidaChangeTimelineRow),
            Converter = null,
            Getter = static obj => ((PartidaChangeTimelineRow)obj).ItemId,
            Setter = static (obj, value) => ((PartidaChangeTimelineRow)obj).ItemId = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "ItemId",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(PartidaChangeTimelineRow).GetProperty("ItemId", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(string), System.Array.Empty<System.Type>(), null),
        };
        properties[1] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
        properties[1].IsGetNullable = false;
        properties[1].IsSetNullable = false;

        // Fecha is a DateTime. Because Converter is null, it is read and written by the DateTime
        // converter that the options supply.
        System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<System.DateTime> info2 = new()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(PartidaChangeTimelineRow),
            Converter = null,
            Getter = static obj => ((PartidaChangeTimelineRow)obj).Fecha,
            Setter = static (obj, value) => ((PartidaChangeTimelineRow)obj).Fecha = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Fecha",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(PartidaChangeTimelineRow).GetProperty("Fecha", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(System.DateTime), System.Array.Empty<System.Type>(), null),
        };
        // Slot 2 gets no nullability flags because DateTime is a value type.
        properties[2] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<System.DateTime>(options, info2);

        System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info3 = new()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(PartidaChangeTimelineRow),
            Converter = null,
            Getter = static obj => ((PartidaChangeTimelineRow)obj).Usuario,
            Setter = static (obj, value) => ((PartidaChangeTimelineRow)obj).Usuario = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Usuario",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(PartidaChangeTimelineRow).GetProperty("Usuario", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(string), System.Array.Empty<System.Type>(), null),
        };
        properties[3] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info3);
        properties[3].IsGetNullable = false;
        properties[3].IsSetNullable = false;

        System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info4 = new()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(PartidaChangeTimelineRow),
            Converter = null,
            Getter = static obj => ((PartidaChangeTimelineRow)obj).Campo,
            Setter = static (obj, value) => ((PartidaChangeTimelineRow)obj).Campo = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Campo",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(PartidaChangeTimelineRow).GetProperty("Campo", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(string), System.Array.Empty<System.Type>(), null),
        };
        properties[4] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info4);
        properties[4].IsGetNullable = false;
        properties[4].IsSetNullable = false;

        System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info5 = new()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(PartidaChangeTimelineRow),
            Converter = null,
            Getter = static obj => ((PartidaChangeTimelineRow)obj).ValorAnterior,
            Setter = static (obj, value) => ((PartidaChangeTimelineRow)obj).ValorAnterior = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "ValorAnterior",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(PartidaChangeTimelineRow).GetProperty("ValorAnterior", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(string), System.Array.Empty<System.Type>(), null),
        };
        properties[5] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info5);
        properties[5].IsGetNullable = false;
        properties[5].IsSetNullable = false;

        System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info6 = new()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(PartidaChangeTimelineRow),
            Converter = null,
            Getter = static obj => ((PartidaChangeTimelineRow)obj).ValorNuevo,
            Setter = static (obj, value) => ((PartidaChangeTimelineRow)obj).ValorNuevo = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "ValorNuevo",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(PartidaChangeTimelineRow).GetProperty("ValorNuevo", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(string), System.Array.Empty<System.Type>(), null),
        };
        properties[6] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info6);
        properties[6].IsGetNullable = false;
        properties[6].IsSetNullable = false;

        // DeltaCostoUf is a decimal. NumberHandling is null here and on the type, so a quoted
        // value such as "1.5" is accepted only if the options allow reading numbers from strings.
        System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<decimal> info7 = new()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(PartidaChangeTimelineRow),
            Converter = null,
            Getter = static obj => ((PartidaChangeTimelineRow)obj).DeltaCostoUf,
            Setter = static (obj, value) => ((PartidaChangeTimelineRow)obj).DeltaCostoUf = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "DeltaCostoUf",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(PartidaChangeTimelineRow).GetProperty("DeltaCostoUf", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(decimal), System.Array.Empty<System.Type>(), null),
        };
        // Slot 7 is left without nullability flags, since a decimal cannot be null.
        properties[7] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<decimal>(options, info7);

        System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info8 = new()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(PartidaChangeTimelineRow),
            Converter = null,
            Getter = static obj => ((PartidaChangeTimelineRow)obj).Origen,
            Setter = static (obj, value) => ((PartidaChangeTimelineRow)obj).Origen = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Origen",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(PartidaChangeTimelineRow).GetProperty("Origen", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(string), System.Array.Empty<System.Type>(), null),
        };
        properties[8] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info8);
        properties[8].IsGetNullable = false;
        properties[8].IsSetNullable = false;
        return properties;
    }
    /// <summary>
    /// Writes a PartidaChangeTimelineRow as a nine-member JSON object, in the same order as
    /// PartidaChangeTimelineRowPropInit. It writes straight to the writer without using the
    /// descriptors.
    /// </summary>
    private void PartidaChangeTimelineRowSerializeHandler(System.Text.Json.Utf8JsonWriter writer, PartidaChangeTimelineRow? value)
    {
        // A null row is written as null, and the method returns before any object is opened.
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        writer.WriteString(PropName_Id, value.Id);
        writer.WriteString(PropName_ItemId, value.ItemId);
        // Fecha uses the DateTime overload of WriteString, which gives a quoted ISO 8601 value
        // among the string members.
        writer.WriteString(PropName_Fecha, value.Fecha);
        writer.WriteString(PropName_Usuario, value.Usuario);
        writer.WriteString(PropName_Campo, value.Campo);
        writer.WriteString(PropName_ValorAnterior, value.ValorAnterior);
        writer.WriteString(PropName_ValorNuevo, value.ValorNuevo);
        // DeltaCostoUf is the only member written as a JSON number. For example, a value of -2.75
        // comes out as the unquoted token -2.75, not as text.
        writer.WriteNumber(PropName_DeltaCostoUf, value.DeltaCostoUf);
        writer.WriteString(PropName_Origen, value.Origen);
        writer.WriteEndObject();
    }

    /// <summary>
    /// Returns the PartidaWorkflowRow type info. It is looked up through Options.GetTypeInfo on
    /// first access and stored in _PartidaWorkflowRow afterwards.
    /// </summary>
    public System.Text.Json.Serialization.Metadata.JsonTypeInfo<PartidaWorkflowRow> PartidaWorkflowRow
    {
        // Each access repeats the lookup while the field holds null. Once the field is set, later
        // accesses return the stored instance.
        get => _PartidaWorkflowRow ?? (_PartidaWorkflowRow = (System.Text.Json.Serialization.Metadata.JsonTypeInfo<PartidaWorkflowRow>) Options.GetTypeInfo(typeof(PartidaWorkflowRow)));
    }

    /// <summary>
    /// Builds the type info for PartidaWorkflowRow with the same two branches as
    /// Create_PartidaChangeTimelineRow. PartidaWorkflowRowPropInit supplies the properties, and
    /// PartidaWorkflowRowSerializeHandler is the direct writer.
    /// </summary>
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<PartidaWorkflowRow> Create_PartidaWorkflowRow(System.Text.Json.JsonSerializerOptions options)
    {
        // If this call yields info, that info is returned as is, with no constructor, property
        // initializer or write handler from this method.
        if (!TryGetTypeInfoForRuntimeCustomConverter<PartidaWorkflowRow>(options, out System.Text.Json.Serialization.Metadata.JsonTypeInfo<PartidaWorkflowRow> jsonTypeInfo))
        {
            System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<PartidaWorkflowRow> info = new()
            {
                ObjectCreator = static () => new PartidaWorkflowRow(),
                PropertyMetadataInitializer = _ => PartidaWorkflowRowPropInit(options),
                ConstructorAttributeProviderFactory = static () => typeof(PartidaWorkflowRow).GetConstructor(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, System.Array.Empty<System.Type>()),
                SerializeHandler = PartidaWorkflowRowSerializeHandler
            };

            // The object info is created against the same options that the property initializer
            // captures, so both sides resolve converters identically.
            jsonTypeInfo = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<PartidaWorkflowRow>(options, info);
            // Leaving NumberHandling null lets the options decide how numbers in this type are
            // handled.
            jsonTypeInfo.NumberHandling = null;
        }
        // Set in both branches, so the info reports this context as its producer whichever path
        // built it.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
}
