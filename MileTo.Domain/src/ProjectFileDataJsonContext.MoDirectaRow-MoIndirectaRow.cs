/*
 * Converts MeasurementLineRow and MoDirectaRow objects to JSON by writing each property straight
 * to a Utf8JsonWriter. It also gives System.Text.Json the metadata it needs to create, read and
 * fill MoDirectaRow and MoIndirectaRow. Each public JsonTypeInfo property caches what Options
 * returns for its type. Each Create_ method either keeps a runtime custom converter from the
 * options or builds object metadata whose property list comes later from the matching PropInit
 * method. The object metadata links the direct write handlers. The PropInit arrays, filled in
 * declaration order, drive reading property by property and any writing that does not go through a
 * handler.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
namespace MileTo
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.15.3008")]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::MileTo.ProjectFileData))]
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(WriteIndented = false)]
    public sealed partial class ProjectFileDataJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Writes a MeasurementLineRow as a flat JSON object with its properties in a fixed order.
        /// The property names are the context's pre-encoded PropName_ values, so no naming policy
        /// or converter lookup runs per property. A null row writes the JSON literal null and
        /// returns before any object is opened, so no partial object is emitted.
        /// </summary>
        private void MeasurementLineRowSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::MileTo.MeasurementLineRow? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            // String properties go through WriteString, which writes JSON null when the value is
            // null, so an unset text field appears as null rather than being left out. The name
            // constants are shared across row types: PropName_Id also labels MoDirectaRow.Id
            // below.
            writer.WriteString(PropName_Id, value.Id);
            writer.WriteString(PropName_ItemId, value.ItemId);
            // Numeric fields are written raw with WriteNumber. Their CLR types decide the text
            // form, and no quoting or number-handling option is applied on this path.
            writer.WriteNumber(PropName_Orden, value.Orden);
            writer.WriteString(PropName_Comentario, value.Comentario);
            writer.WriteNumber(PropName_Signo, value.Signo);
            writer.WriteNumber(PropName_Unidades, value.Unidades);
            writer.WriteNumber(PropName_Longitud, value.Longitud);
            writer.WriteNumber(PropName_Anchura, value.Anchura);
            writer.WriteNumber(PropName_Altura, value.Altura);
            writer.WriteString(PropName_FormulaParcial, value.FormulaParcial);
            writer.WriteString(PropName_Area, value.Area);
            writer.WriteString(PropName_CubicacionRowId, value.CubicacionRowId);
            writer.WriteString(PropName_RecursoId, value.RecursoId);
            writer.WriteNumber(PropName_ZonaOffset, value.ZonaOffset);
            writer.WriteString(PropName_Plano, value.Plano);
            writer.WriteString(PropName_RevisionPlano, value.RevisionPlano);
            writer.WriteString(PropName_Piso, value.Piso);
            writer.WriteString(PropName_Sector, value.Sector);
            writer.WriteString(PropName_Nota, value.Nota);
            writer.WriteString(PropName_Estado, value.Estado);
            writer.WriteString(PropName_Origen, value.Origen);
            writer.WriteString(PropName_UsuarioModificacion, value.UsuarioModificacion);
            // The date needs its name written first because Serialize writes only a value. The
            // value is then handed to the serializer with the nullable DateTime metadata, so null
            // becomes JSON null and a set date uses that metadata's format.
            writer.WritePropertyName(PropName_FechaModificacion);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.FechaModificacion, NullableDateTime);

            // Closing the object returns the writer to the depth it had on entry, which a caller
            // writing several rows into an array depends on.
            writer.WriteEndObject();
        }

        /// <summary>
        /// Writes a MoDirectaRow as one JSON object with Id, Cargo, Tag, Dotacion, SueldoMensualClp
        /// and DotacionMensual, in that order. Create_MoDirectaRow sets this method as the type's
        /// fast serialize path. As with the row above, a null row writes JSON null and nothing
        /// else.
        /// </summary>
        private void MoDirectaRowSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::MileTo.MoDirectaRow? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            // Id, Cargo and Tag use WriteString, so a null in any of them is written as JSON null
            // rather than skipped.
            writer.WriteString(PropName_Id, value.Id);
            writer.WriteString(PropName_Cargo, value.Cargo);
            writer.WriteString(PropName_Tag, value.Tag);
            // The metadata below types Dotacion as int and SueldoMensualClp as decimal. The salary
            // keeps decimal precision in the output, so 1250000.50 is written exactly rather than
            // rounded through a double.
            writer.WriteNumber(PropName_Dotacion, value.Dotacion);
            writer.WriteNumber(PropName_SueldoMensualClp, value.SueldoMensualClp);
            // After the name is written, the list goes to the List<int> handler, so a list of 3, 5
            // and 0 comes out as "DotacionMensual":[3,5,0]. The value is passed through as is, so
            // that handler also receives a null list.
            writer.WritePropertyName(PropName_DotacionMensual);
            ListInt32SerializeHandler(writer, value.DotacionMensual);

            writer.WriteEndObject();
        }

        /// <summary>
        /// Lazily fetched metadata for MoDirectaRow. The ??= keeps the first lookup in
        /// _MoDirectaRow, so later reads skip Options.GetTypeInfo. If two threads read it at once,
        /// each may do the lookup and the last assignment remains.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MileTo.MoDirectaRow> MoDirectaRow
        {
            get => _MoDirectaRow ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MileTo.MoDirectaRow>)Options.GetTypeInfo(typeof(global::MileTo.MoDirectaRow));
        }

        /// <summary>
        /// Builds the MoDirectaRow metadata for the given options. If the options hold a runtime
        /// converter for this type, TryGetTypeInfoForRuntimeCustomConverter returns info built
        /// around that converter and the object description below is skipped. In that case the
        /// converter takes precedence over the handler and the property list.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MileTo.MoDirectaRow> Create_MoDirectaRow(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::MileTo.MoDirectaRow>(options, out JsonTypeInfo<global::MileTo.MoDirectaRow> jsonTypeInfo))
            {
                // The row is created with its parameterless constructor and then filled property
                // by property; no constructor parameters are bound. The property initializer is a
                // callback, so MoDirectaRowPropInit runs only when the serializer first needs the
                // property list, for example on the first deserialization.
                JsonObjectInfoValues<global::MileTo.MoDirectaRow> objectInfo = new()
                {
                    ObjectCreator = static () => new global::MileTo.MoDirectaRow(),
                    PropertyMetadataInitializer = _ => MoDirectaRowPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::MileTo.MoDirectaRow).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, global::System.Type.EmptyTypes, modifiers: null),
                    SerializeHandler = MoDirectaRowSerializeHandler
                };
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                // A null NumberHandling gives the type no setting of its own, so the options'
                // number handling applies to its properties.
                jsonTypeInfo.NumberHandling = null;
            }

            // This runs on both branches, so the returned info, whether built from a runtime
            // converter or from the object description, records this context as the resolver that
            // produced it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Describes the six MoDirectaRow properties for the serializer. The array index is the
        /// order in which the metadata path writes them, and it matches the handler above. The
        /// array size has to equal the number of entries filled below, so adding a property means
        /// raising the size and adding one more entry.
        /// </summary>
        private static JsonPropertyInfo[] MoDirectaRowPropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[6];

            // Each entry pairs typed getter and setter delegates with the CLR name. A null
            // Converter means the options pick the converter by property type, and a default
            // IgnoreCondition means the options' DefaultIgnoreCondition applies. A null
            // JsonPropertyName means the JSON name is PropertyName run through any naming policy
            // in the options.
            JsonPropertyInfoValues<string> info0 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.MoDirectaRow),
                Converter = null,
                Getter = static obj => ((global::MileTo.MoDirectaRow)obj).Id,
                Setter = static (obj, value) => ((global::MileTo.MoDirectaRow)obj).Id = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.MoDirectaRow).GetProperty("Id", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(string), global::System.Type.EmptyTypes, modifiers: null),
            };

            // Id is marked non-nullable for both get and set. When the options respect nullable
            // annotations, reading a JSON null into Id or writing a null Id throws. With that
            // option off, these flags change nothing.
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            JsonPropertyInfoValues<string> info1 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.MoDirectaRow),
                Converter = null,
                Getter = static obj => ((global::MileTo.MoDirectaRow)obj).Cargo,
                Setter = static (obj, value) => ((global::MileTo.MoDirectaRow)obj).Cargo = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Cargo",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.MoDirectaRow).GetProperty("Cargo", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(string), global::System.Type.EmptyTypes, modifiers: null),
            };

            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            // The attribute provider factory finds the property by reflection using its exact name
            // and type. It runs only when something asks for the member's custom attributes.
            // Renaming the property in MoDirectaRow therefore also needs the name string here
            // changed, or the lookup finds nothing.
            JsonPropertyInfoValues<string> info2 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.MoDirectaRow),
                Converter = null,
                Getter = static obj => ((global::MileTo.MoDirectaRow)obj).Tag,
                Setter = static (obj, value) => ((global::MileTo.MoDirectaRow)obj).Tag = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Tag",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.MoDirectaRow).GetProperty("Tag", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(string), global::System.Type.EmptyTypes, modifiers: null),
            };

            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            // Dotacion is a value type, so it gets no nullability flags and its setter needs no
            // null-forgiving operator. A JSON null for it fails conversion to int.
            JsonPropertyInfoValues<int> info3 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.MoDirectaRow),
                Converter = null,
                Getter = static obj => ((global::MileTo.MoDirectaRow)obj).Dotacion,
                Setter = static (obj, value) => ((global::MileTo.MoDirectaRow)obj).Dotacion = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Dotacion",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.MoDirectaRow).GetProperty("Dotacion", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(int), global::System.Type.EmptyTypes, modifiers: null),
            };

            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);

            // SueldoMensualClp uses the decimal converter from the options, so a JSON number such
            // as 1250000.5 reads back as an exact decimal. A quoted number is accepted only if the
            // options' number handling allows reading from strings.
            JsonPropertyInfoValues<decimal> info4 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.MoDirectaRow),
                Converter = null,
                Getter = static obj => ((global::MileTo.MoDirectaRow)obj).SueldoMensualClp,
                Setter = static (obj, value) => ((global::MileTo.MoDirectaRow)obj).SueldoMensualClp = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "SueldoMensualClp",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.MoDirectaRow).GetProperty("SueldoMensualClp", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(decimal), global::System.Type.EmptyTypes, modifiers: null),
            };

            properties[4] = JsonMetadataServices.CreatePropertyInfo(options, info4);

            // The list property has a setter, so deserialization assigns a newly built List<int>
            // instead of adding to an existing one, unless the options ask for existing objects to
            // be populated.
            JsonPropertyInfoValues<global::System.Collections.Generic.List<int>> info5 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.MoDirectaRow),
                Converter = null,
                Getter = static obj => ((global::MileTo.MoDirectaRow)obj).DotacionMensual,
                Setter = static (obj, value) => ((global::MileTo.MoDirectaRow)obj).DotacionMensual = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "DotacionMensual",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.MoDirectaRow).GetProperty("DotacionMensual", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::System.Collections.Generic.List<int>), global::System.Type.EmptyTypes, modifiers: null),
            };

            // Like the strings, the list is flagged non-nullable. When nullable annotations are
            // respected, a JSON null for DotacionMensual is rejected instead of leaving the
            // property null.
            properties[5] = JsonMetadataServices.CreatePropertyInfo(options, info5);
            properties[5].IsGetNullable = false;
            properties[5].IsSetNullable = false;

            return properties;
        }
        /// <summary>
        /// Cached metadata for MoIndirectaRow, fetched the same way as for MoDirectaRow: the first
        /// read asks Options and stores the cast result in _MoIndirectaRow.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MileTo.MoIndirectaRow> MoIndirectaRow
        {
            get => _MoIndirectaRow ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MileTo.MoIndirectaRow>)Options.GetTypeInfo(typeof(global::MileTo.MoIndirectaRow));
        }

        /// <summary>
        /// Makes the same two-way choice as Create_MoDirectaRow. A runtime converter from the
        /// options takes precedence. Otherwise object metadata is built with a parameterless
        /// constructor, a property list deferred to MoIndirectaRowPropInit, and
        /// MoIndirectaRowSerializeHandler as the fast write path.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MileTo.MoIndirectaRow> Create_MoIndirectaRow(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::MileTo.MoIndirectaRow>(options, out JsonTypeInfo<global::MileTo.MoIndirectaRow> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::MileTo.MoIndirectaRow> objectInfo = new()
                {
                    ObjectCreator = static () => new global::MileTo.MoIndirectaRow(),
                    PropertyMetadataInitializer = _ => MoIndirectaRowPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::MileTo.MoIndirectaRow).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, global::System.Type.EmptyTypes, modifiers: null),
                    SerializeHandler = MoIndirectaRowSerializeHandler
                };
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                // As for MoDirectaRow, no type-level number handling is set, so the options'
                // setting governs.
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Describes the eight MoIndirectaRow properties: the six it shares with MoDirectaRow, plus
        /// FraccionObra at index 5 and FraccionEfectiva at index 6, ahead of DotacionMensual at
        /// index 7. Index order is the write order on the metadata path.
        /// </summary>
        private static JsonPropertyInfo[] MoIndirectaRowPropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[8];

            JsonPropertyInfoValues<string> info0 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.MoIndirectaRow),
                Converter = null,
                Getter = static obj => ((global::MileTo.MoIndirectaRow)obj).Id,
                Setter = static (obj, value) => ((global::MileTo.MoIndirectaRow)obj).Id = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.MoIndirectaRow).GetProperty("Id", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(string), global::System.Type.EmptyTypes, modifiers: null),
            };

            // Id, Cargo and Tag at indexes 0 to 2 carry the same non-nullable flags as in
            // MoDirectaRow, so both row types follow the same null rules for these strings.
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            JsonPropertyInfoValues<string> info1 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.MoIndirectaRow),
                Converter = null,
                Getter = static obj => ((global::MileTo.MoIndirectaRow)obj).Cargo,
                Setter = static (obj, value) => ((global::MileTo.MoIndirectaRow)obj).Cargo = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Cargo",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.MoIndirectaRow).GetProperty("Cargo", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(string), global::System.Type.EmptyTypes, modifiers: null),
            };

            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            JsonPropertyInfoValues<string> info2 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.MoIndirectaRow),
                Converter = null,
                Getter = static obj => ((global::MileTo.MoIndirectaRow)obj).Tag,
                Setter = static (obj, value) => ((global::MileTo.MoIndirectaRow)obj).Tag = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Tag",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.MoIndirectaRow).GetProperty("Tag", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(string), global::System.Type.EmptyTypes, modifiers: null),
            };

            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            JsonPropertyInfoValues<int> info3 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.MoIndirectaRow),
                Converter = null,
                Getter = static obj => ((global::MileTo.MoIndirectaRow)obj).Dotacion,
                Setter = static (obj, value) => ((global::MileTo.MoIndirectaRow)obj).Dotacion = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Dotacion",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.MoIndirectaRow).GetProperty("Dotacion", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(int), global::System.Type.EmptyTypes, modifiers: null),
            };

            // Dotacion and SueldoMensualClp at indexes 3 and 4 get no nullability flags because
            // they are value types, and a JSON null for either fails conversion.
            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);

            JsonPropertyInfoValues<decimal> info4 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.MoIndirectaRow),
                Converter = null,
                Getter = static obj => ((global::MileTo.MoIndirectaRow)obj).SueldoMensualClp,
                Setter = static (obj, value) => ((global::MileTo.MoIndirectaRow)obj).SueldoMensualClp = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "SueldoMensualClp",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.MoIndirectaRow).GetProperty("SueldoMensualClp", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(decimal), global::System.Type.EmptyTypes, modifiers: null),
            };

            properties[4] = JsonMetadataServices.CreatePropertyInfo(options, info4);

            // FraccionObra is a settable decimal, so it is written out and also read back from
            // JSON.
            JsonPropertyInfoValues<decimal> info5 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.MoIndirectaRow),
                Converter = null,
                Getter = static obj => ((global::MileTo.MoIndirectaRow)obj).FraccionObra,
                Setter = static (obj, value) => ((global::MileTo.MoIndirectaRow)obj).FraccionObra = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "FraccionObra",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.MoIndirectaRow).GetProperty("FraccionObra", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(decimal), global::System.Type.EmptyTypes, modifiers: null),
            };

            properties[5] = JsonMetadataServices.CreatePropertyInfo(options, info5);

            // FraccionEfectiva has a getter but a null setter. The metadata path writes it, but
            // deserialization never assigns it, so its value after loading comes from
            // MoIndirectaRow itself and not from the JSON.
            JsonPropertyInfoValues<decimal> info6 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.MoIndirectaRow),
                Converter = null,
                Getter = static obj => ((global::MileTo.MoIndirectaRow)obj).FraccionEfectiva,
                Setter = null,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "FraccionEfectiva",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.MoIndirectaRow).GetProperty("FraccionEfectiva", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(decimal), global::System.Type.EmptyTypes, modifiers: null),
            };

            // Being a decimal value type, FraccionEfectiva needs no nullability flags.
            properties[6] = JsonMetadataServices.CreatePropertyInfo(options, info6);

            // DotacionMensual is last at index 7, so on the metadata path the monthly list is
            // written after both fraction values.
            JsonPropertyInfoValues<global::System.Collections.Generic.List<int>> info7 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.MoIndirectaRow),
                Converter = null,
                Getter = static obj => ((global::MileTo.MoIndirectaRow)obj).DotacionMensual,
                Setter = static (obj, value) => ((global::MileTo.MoIndirectaRow)obj).DotacionMensual = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "DotacionMensual",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.MoIndirectaRow).GetProperty("DotacionMensual", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::System.Collections.Generic.List<int>), global::System.Type.EmptyTypes, modifiers: null),
            };

            // The list carries the same non-nullable flags as in MoDirectaRow, so a JSON null for
            // it is treated the same way in both row types.
            properties[7] = JsonMetadataServices.CreatePropertyInfo(options, info7);
            properties[7].IsGetNullable = false;
            properties[7].IsSetNullable = false;

            return properties;
        }
    }
}
