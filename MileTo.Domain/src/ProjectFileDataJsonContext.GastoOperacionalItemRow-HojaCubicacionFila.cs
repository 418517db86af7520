/*
 * Supplies System.Text.Json contracts for GastoOperacionalItemRow and GastoOperacionalRow, plus
 * the cached entry point and object contract for HojaCubicacionFila, inside a serializer context
 * rooted at ProjectFileData. Each Create_ method builds an object contract whose properties come
 * lazily from a PropInit method and whose writes can go through a SerializeHandler that emits JSON
 * straight to a Utf8JsonWriter. A GastoOperacionalRow holds a List of GastoOperacionalItemRow, so
 * its handler hands the Items array to a list handler. Reading relies on the PropInit arrays while
 * the handlers write on their own, so a property added to one must also be added to the other.
 */
#pragma warning disable CS9113 // Parameter is unread.

namespace MileTo;

#nullable disable annotations

[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::MileTo.ProjectFileData))]
[global::System.Text.Json.Serialization.JsonSourceGenerationOptions(WriteIndented = false)]
[global::System.CodeDom.Compiler.GeneratedCode("System.Text.Json.SourceGeneration", "10.0.15.3008")]
public sealed partial class ProjectFileDataJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
{
    /// <summary>
    /// Builds the five property descriptors for GastoOperacionalItemRow. The array order Id,
    /// Concepto, Unidad, Cantidad, PrecioUnitarioClp matches the order
    /// GastoOperacionalItemRowSerializeHandler writes. It is static and reads nothing but options,
    /// so one call per options instance gives the same shape every time.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] GastoOperacionalItemRowPropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        // The size is fixed at 5 and must equal the number of infoN blocks below. Adding a
        // property without growing it throws IndexOutOfRangeException, and leaving a slot unfilled
        // puts a null in the array.
        var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[5];

        // Each JsonPropertyInfoValues pairs static getter and setter lambdas with the property's
        // CLR name. Reading and writing go through these delegates rather than reflection.
        // Reflection is used only in AttributeProviderFactory, which runs when something asks for
        // attributes.
        var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            // IsProperty, IsPublic and IsVirtual describe the member as a public, non-virtual
            // property. Converter = null and NumberHandling = null leave conversion to whatever
            // the options resolve for string and decimal.
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::GastoOperacionalItemRow),
            Converter = null,
            Getter = static obj => ((global::GastoOperacionalItemRow)obj).Id,
            Setter = static (obj, value) => ((global::GastoOperacionalItemRow)obj).Id = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Id",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::GastoOperacionalItemRow).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Type.EmptyTypes, modifiers: null)
        };
        // CreatePropertyInfo binds the values to these options, so the resulting JsonPropertyInfo
        // belongs to this options instance.
        properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
        // A false nullability for get and set marks Id as non-nullable. When the options turn on
        // nullable-annotation checks, a null read from or written to Id fails instead of passing
        // through. With those checks off, these flags have no effect.
        properties[0].IsGetNullable = false;
        properties[0].IsSetNullable = false;

        // Concepto follows the same pattern as Id: a string with static accessors and non-nullable
        // get and set.
        var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::GastoOperacionalItemRow),
            Converter = null,
            Getter = static obj => ((global::GastoOperacionalItemRow)obj).Concepto,
            Setter = static (obj, value) => ((global::GastoOperacionalItemRow)obj).Concepto = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Concepto",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::GastoOperacionalItemRow).GetProperty("Concepto", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Type.EmptyTypes, modifiers: null)
        };
        // The same non-nullable marking as Id applies to Concepto.
        properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
        properties[1].IsGetNullable = false;
        properties[1].IsSetNullable = false;

        // Unidad is the third string property and is built the same way as Id and Concepto.
        var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::GastoOperacionalItemRow),
            Converter = null,
            Getter = static obj => ((global::GastoOperacionalItemRow)obj).Unidad,
            Setter = static (obj, value) => ((global::GastoOperacionalItemRow)obj).Unidad = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Unidad",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::GastoOperacionalItemRow).GetProperty("Unidad", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Type.EmptyTypes, modifiers: null)
        };
        // Unidad is marked non-nullable in both directions, the same as the other strings.
        properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info2);
        properties[2].IsGetNullable = false;
        properties[2].IsSetNullable = false;

        // Cantidad is a decimal. It needs no IsGetNullable or IsSetNullable flags because a value
        // type can never hold null.
        var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<decimal>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::GastoOperacionalItemRow),
            Converter = null,
            Getter = static obj => ((global::GastoOperacionalItemRow)obj).Cantidad,
            Setter = static (obj, value) => ((global::GastoOperacionalItemRow)obj).Cantidad = value,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Cantidad",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::GastoOperacionalItemRow).GetProperty("Cantidad", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(decimal), global::System.Type.EmptyTypes, modifiers: null)
        };
        // No nullability flags follow because decimal values cannot be null. NumberHandling stays
        // null, so Cantidad is read only from a JSON number unless the options allow numbers in
        // strings.
        properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<decimal>(options, info3);

        // PrecioUnitarioClp is the second decimal and is built the same way as Cantidad.
        var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<decimal>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::GastoOperacionalItemRow),
            Converter = null,
            Getter = static obj => ((global::GastoOperacionalItemRow)obj).PrecioUnitarioClp,
            Setter = static (obj, value) => ((global::GastoOperacionalItemRow)obj).PrecioUnitarioClp = value,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "PrecioUnitarioClp",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::GastoOperacionalItemRow).GetProperty("PrecioUnitarioClp", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(decimal), global::System.Type.EmptyTypes, modifiers: null)
        };
        // This fills the last slot, index 4. After it, every element of the 5-slot array is set.
        properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<decimal>(options, info4);

        // The caller reaches this method through a PropertyMetadataInitializer lambda, and the
        // serializer calls that lambda when it first needs the property list.
        return properties;
    }

    /// <summary>
    /// Writes a GastoOperacionalItemRow without walking the property metadata. The output has a
    /// fixed key order and the numbers are written as plain JSON numbers.
    /// </summary>
    private void GastoOperacionalItemRowSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::GastoOperacionalItemRow value)
    {
        // A null row becomes the JSON literal null instead of an empty object. This lets a list
        // that contains null entries still round-trip.
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        // The keys come from the precomputed PropName_ values, so no name conversion happens per
        // write. Utf8JsonWriter.WriteString emits JSON null when a string property is null.
        writer.WriteStartObject();
        writer.WriteString(PropName_Id, value.Id);
        writer.WriteString(PropName_Concepto, value.Concepto);
        writer.WriteString(PropName_Unidad, value.Unidad);
        // WriteNumber with a decimal writes the number as a JSON number, not a quoted string. For
        // example, Cantidad = 2.5m appears as 2.5.
        writer.WriteNumber(PropName_Cantidad, value.Cantidad);
        writer.WriteNumber(PropName_PrecioUnitarioClp, value.PrecioUnitarioClp);
        writer.WriteEndObject();
    }

    /// <summary>
    /// The first get asks Options.GetTypeInfo for the contract and stores the result in
    /// _GastoOperacionalRow, so later reads return the same instance. The cast succeeds only
    /// because that lookup returns a contract for GastoOperacionalRow.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GastoOperacionalRow> GastoOperacionalRow
    {
        get => _GastoOperacionalRow ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GastoOperacionalRow>)Options.GetTypeInfo(typeof(global::GastoOperacionalRow))!;
    }

    /// <summary>
    /// Builds the GastoOperacionalRow contract for the given options. If a runtime converter is
    /// registered for the type, the contract from TryGetTypeInfoForRuntimeCustomConverter is used
    /// and no object metadata is built.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GastoOperacionalRow> Create_GastoOperacionalRow(global::System.Text.Json.JsonSerializerOptions options)
    {
        // When this returns true, jsonTypeInfo already holds a contract and the block below is
        // skipped. Either way, the method continues to the OriginatingResolver assignment.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::GastoOperacionalRow>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GastoOperacionalRow> jsonTypeInfo))
        {
            // ObjectCreator calls the parameterless constructor, and deserialization then fills
            // properties through the setters from GastoOperacionalRowPropInit. The null
            // constructor-parameter fields mean no parameterized constructor is used.
            global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::GastoOperacionalRow> objectInfo = new()
            {
                ObjectCreator = static () => new global::GastoOperacionalRow(),
                ObjectWithParameterizedConstructorCreator = null,
                PropertyMetadataInitializer = _ => GastoOperacionalRowPropInit(options),
                ConstructorParameterMetadataInitializer = null,
                ConstructorAttributeProviderFactory = static () => typeof(global::GastoOperacionalRow).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, global::System.Type.EmptyTypes, modifiers: null),
                SerializeHandler = GastoOperacionalRowSerializeHandler
            };

            // CreateObjectInfo keeps PropertyMetadataInitializer as a lambda. It captures options,
            // so GastoOperacionalRowPropInit runs with the same options instance this contract was
            // made for.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
            // A null NumberHandling on the type means numbers inside GastoOperacionalRow follow
            // the options-level setting.
            jsonTypeInfo.NumberHandling = null;
        }
        // This records this context as the resolver that produced the contract. It applies on both
        // paths, including a contract that came from a runtime converter.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    /// <summary>
    /// Builds the seven property descriptors for GastoOperacionalRow in the same order as
    /// GastoOperacionalRowSerializeHandler: Id, Codigo, Concepto, MontoClp, Uf, Detalle, Items.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] GastoOperacionalRowPropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        // The size is fixed at 7, one slot per infoN block. Adding a property means changing this
        // count, adding a descriptor, and adding a write in the handler.
        var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[7];

        // Id on GastoOperacionalRow is built the same way as Id on GastoOperacionalItemRow. The
        // two descriptors are separate because each getter casts to its own declaring type.
        var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::GastoOperacionalRow),
            Converter = null,
            Getter = static obj => ((global::GastoOperacionalRow)obj).Id,
            Setter = static (obj, value) => ((global::GastoOperacionalRow)obj).Id = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Id",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::GastoOperacionalRow).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Type.EmptyTypes, modifiers: null)
        };
        // Binds Id to the options. The two lines after it mark Id as non-nullable for reads and
        // writes.
        properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
        properties[0].IsGetNullable = false;
        properties[0].IsSetNullable = false;

        var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::GastoOperacionalRow),
            Converter = null,
            Getter = static obj => ((global::GastoOperacionalRow)obj).Codigo,
            Setter = static (obj, value) => ((global::GastoOperacionalRow)obj).Codigo = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Codigo",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::GastoOperacionalRow).GetProperty("Codigo", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Type.EmptyTypes, modifiers: null)
        };
        // Codigo is marked non-nullable in both directions, the same as the other strings.
        properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
        properties[1].IsGetNullable = false;
        properties[1].IsSetNullable = false;

        var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::GastoOperacionalRow),
            Converter = null,
            Getter = static obj => ((global::GastoOperacionalRow)obj).Concepto,
            Setter = static (obj, value) => ((global::GastoOperacionalRow)obj).Concepto = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Concepto",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::GastoOperacionalRow).GetProperty("Concepto", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Type.EmptyTypes, modifiers: null)
        };
        // Concepto is the third string and carries the same non-nullable marking.
        properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info2);
        properties[2].IsGetNullable = false;
        properties[2].IsSetNullable = false;

        var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<decimal>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::GastoOperacionalRow),
            Converter = null,
            Getter = static obj => ((global::GastoOperacionalRow)obj).MontoClp,
            Setter = static (obj, value) => ((global::GastoOperacionalRow)obj).MontoClp = value,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "MontoClp",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::GastoOperacionalRow).GetProperty("MontoClp", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(decimal), global::System.Type.EmptyTypes, modifiers: null)
        };
        // MontoClp is a decimal, so it has no nullability flags. It is read from a JSON number
        // unless the options allow quoted numbers.
        properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<decimal>(options, info3);

        var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<decimal>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::GastoOperacionalRow),
            Converter = null,
            Getter = static obj => ((global::GastoOperacionalRow)obj).Uf,
            Setter = static (obj, value) => ((global::GastoOperacionalRow)obj).Uf = value,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Uf",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::GastoOperacionalRow).GetProperty("Uf", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(decimal), global::System.Type.EmptyTypes, modifiers: null)
        };
        // Uf is the second decimal and is handled the same way as MontoClp.
        properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<decimal>(options, info4);

        // Detalle is a string placed between the decimals and Items. Its position here must match
        // where the handler writes it.
        var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::GastoOperacionalRow),
            Converter = null,
            Getter = static obj => ((global::GastoOperacionalRow)obj).Detalle,
            Setter = static (obj, value) => ((global::GastoOperacionalRow)obj).Detalle = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Detalle",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::GastoOperacionalRow).GetProperty("Detalle", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Type.EmptyTypes, modifiers: null)
        };
        // Detalle is marked non-nullable for reads and writes, the same as the other strings.
        properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info5);
        properties[5].IsGetNullable = false;
        properties[5].IsSetNullable = false;

        // Items is a List of GastoOperacionalItemRow. Its contract resolves through the options,
        // so reading each element uses the GastoOperacionalItemRow descriptors above.
        var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::GastoOperacionalItemRow>>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::GastoOperacionalRow),
            Converter = null,
            Getter = static obj => ((global::GastoOperacionalRow)obj).Items,
            Setter = static (obj, value) => ((global::GastoOperacionalRow)obj).Items = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Items",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::GastoOperacionalRow).GetProperty("Items", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Collections.Generic.List<global::GastoOperacionalItemRow>), global::System.Type.EmptyTypes, modifiers: null)
        };
        // Items has a setter, so deserialization assigns a list built from the JSON array.
        properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.List<global::GastoOperacionalItemRow>>(options, info6);
        // The non-nullable marking covers the list reference itself, not its elements. When
        // nullable checks are enabled, an Items value of null is rejected.
        properties[6].IsGetNullable = false;
        properties[6].IsSetNullable = false;

        // The array is complete with indices 0 through 6 filled, and it is returned to the
        // PropertyMetadataInitializer lambda in Create_GastoOperacionalRow.
        return properties;
    }

    /// <summary>
    /// Writes a GastoOperacionalRow in the fixed order of the PropInit array, then passes the
    /// nested list to the list handler.
    /// </summary>
    private void GastoOperacionalRowSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::GastoOperacionalRow value)
    {
        // A null row is written as JSON null, with no surrounding object.
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        writer.WriteString(PropName_Id, value.Id);
        writer.WriteString(PropName_Codigo, value.Codigo);
        writer.WriteString(PropName_Concepto, value.Concepto);
        // MontoClp and Uf are written as JSON numbers. For example, MontoClp = 1500000m appears as
        // 1500000 and is never quoted.
        writer.WriteNumber(PropName_MontoClp, value.MontoClp);
        writer.WriteNumber(PropName_Uf, value.Uf);
        writer.WriteString(PropName_Detalle, value.Detalle);
        // Writing only the property name leaves the writer waiting for a value. The next call must
        // write exactly one value, the array, or the writer throws an invalid-operation error.
        writer.WritePropertyName(PropName_Items);
        // ListGastoOperacionalItemRowSerializeHandler writes the value for the Items name. That
        // value comes back in as the list, and each row in it is handled by the item handler's
        // rules, including JSON null for a null row.
        ListGastoOperacionalItemRowSerializeHandler(writer, value.Items);
        writer.WriteEndObject();
    }

    /// <summary>
    /// The cached HojaCubicacionFila contract works like the GastoOperacionalRow property above:
    /// the first read asks Options.GetTypeInfo and stores the result in _HojaCubicacionFila.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::HojaCubicacionFila> HojaCubicacionFila
    {
        get => _HojaCubicacionFila ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::HojaCubicacionFila>)Options.GetTypeInfo(typeof(global::HojaCubicacionFila))!;
    }

    /// <summary>
    /// This follows the same pattern as Create_GastoOperacionalRow. A runtime converter is used if
    /// present. Otherwise it builds an object contract with a parameterless constructor, lazy
    /// HojaCubicacionFilaPropInit properties and HojaCubicacionFilaSerializeHandler.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::HojaCubicacionFila> Create_HojaCubicacionFila(global::System.Text.Json.JsonSerializerOptions options)
    {
        // A true result skips the object metadata completely, so HojaCubicacionFilaPropInit never
        // runs for these options.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::HojaCubicacionFila>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::HojaCubicacionFila> jsonTypeInfo))
        {
            global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::HojaCubicacionFila> objectInfo = new()
            {
                ObjectCreator = static () => new global::HojaCubicacionFila(),
                ObjectWithParameterizedConstructorCreator = null,
                PropertyMetadataInitializer = _ => HojaCubicacionFilaPropInit(options),
                ConstructorParameterMetadataInitializer = null,
                ConstructorAttributeProviderFactory = static () => typeof(global::HojaCubicacionFila).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, global::System.Type.EmptyTypes, modifiers: null),
                SerializeHandler = HojaCubicacionFilaSerializeHandler
            };

            // The PropertyMetadataInitializer lambda captures options, which ties the property
            // list to the options this contract belongs to.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }
        // Both the converter path and the object-metadata path record this context as the
        // originating resolver before returning.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
}
