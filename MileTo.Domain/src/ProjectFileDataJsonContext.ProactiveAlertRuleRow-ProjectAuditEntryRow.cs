/*
 * Supplies System.Text.Json metadata for ProactiveAlertRuleRow and ProjectAuditEntryRow, with
 * member access written out as delegates rather than discovered from the types at run time. For
 * each type, a Create_ method first lets a converter registered on the options take over.
 * Otherwise it builds object metadata from three parts: a parameterless constructor, a property
 * initializer that runs only when first needed, and a direct write handler. The property
 * initializer and the write handler list the same members in the same order, so any member added
 * to or removed from a row type must change in both. Each resulting type info is stamped with this
 * context as its originating resolver.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace MileTo
{
    public sealed partial class ProjectFileDataJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Builds the metadata the serializer uses for ProactiveAlertRuleRow under the options
        /// passed in, which are captured by the property initializer below.
        /// </summary>
        private JsonTypeInfo<global::MileTo.ProactiveAlertRuleRow> Create_ProactiveAlertRuleRow(JsonSerializerOptions options)
        {
            // If the options carry a converter that handles ProactiveAlertRuleRow,
            // TryGetTypeInfoForRuntimeCustomConverter returns type info built around that
            // converter and all of the member metadata below is skipped, so a custom converter
            // takes precedence over the fixed layout.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::MileTo.ProactiveAlertRuleRow>(options, out JsonTypeInfo<global::MileTo.ProactiveAlertRuleRow> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::MileTo.ProactiveAlertRuleRow> objectInfo = new JsonObjectInfoValues<global::MileTo.ProactiveAlertRuleRow>
                {
                    // Deserialization creates an instance through the parameterless constructor
                    // and then assigns each property through its setter; no constructor parameters
                    // are bound, which is why both parameterized-creator slots are null.
                    ObjectCreator = static () => new global::MileTo.ProactiveAlertRuleRow(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => ProactiveAlertRuleRowPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::MileTo.ProactiveAlertRuleRow).GetConstructor(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = ProactiveAlertRuleRowSerializeHandler
                };
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::MileTo.ProactiveAlertRuleRow>(options, objectInfo);
                // Null means no per-type override, so Umbral follows whatever number handling the
                // options specify.
                jsonTypeInfo.NumberHandling = null;
            }

            // Set on both branches, so the type info names this context as its source even when a
            // custom converter supplied it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Returns descriptors for the seven public properties in a fixed order: Id, Nombre, Tipo,
        /// Umbral, Activa, Severidad, Mensaje. The array length must equal the number of
        /// descriptors filled in, so adding a property means growing the array, adding a descriptor
        /// and adding the matching write in ProactiveAlertRuleRowSerializeHandler.
        /// </summary>
        private static JsonPropertyInfo[] ProactiveAlertRuleRowPropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[7];
            // Each descriptor wires a cast-based getter and setter to one property and leaves the
            // JSON name null, so the CLR name is used, subject to any naming policy on the
            // options.
            JsonPropertyInfoValues<string> info0 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.ProactiveAlertRuleRow),
                Converter = null,
                Getter = static obj => ((global::MileTo.ProactiveAlertRuleRow)obj).Id,
                Setter = static (obj, value) => ((global::MileTo.ProactiveAlertRuleRow)obj).Id = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.ProactiveAlertRuleRow).GetProperty("Id", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
            // The string properties are marked non-nullable for reading and writing. When the
            // options enable respecting nullable annotations, a JSON null for these members is
            // rejected instead of stored, and a null value is refused on write.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;
            JsonPropertyInfoValues<string> info1 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.ProactiveAlertRuleRow),
                Converter = null,
                Getter = static obj => ((global::MileTo.ProactiveAlertRuleRow)obj).Nombre,
                Setter = static (obj, value) => ((global::MileTo.ProactiveAlertRuleRow)obj).Nombre = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Nombre",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.ProactiveAlertRuleRow).GetProperty("Nombre", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;
            JsonPropertyInfoValues<string> info2 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.ProactiveAlertRuleRow),
                Converter = null,
                Getter = static obj => ((global::MileTo.ProactiveAlertRuleRow)obj).Tipo,
                Setter = static (obj, value) => ((global::MileTo.ProactiveAlertRuleRow)obj).Tipo = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Tipo",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.ProactiveAlertRuleRow).GetProperty("Tipo", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;
            // Umbral is a decimal and goes out as a JSON number; it and Activa are value types, so
            // no nullability flags follow their creation.
            JsonPropertyInfoValues<decimal> info3 = new JsonPropertyInfoValues<decimal>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.ProactiveAlertRuleRow),
                Converter = null,
                Getter = static obj => ((global::MileTo.ProactiveAlertRuleRow)obj).Umbral,
                Setter = static (obj, value) => ((global::MileTo.ProactiveAlertRuleRow)obj).Umbral = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Umbral",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.ProactiveAlertRuleRow).GetProperty("Umbral", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(decimal), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);
            JsonPropertyInfoValues<bool> info4 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.ProactiveAlertRuleRow),
                Converter = null,
                Getter = static obj => ((global::MileTo.ProactiveAlertRuleRow)obj).Activa,
                Setter = static (obj, value) => ((global::MileTo.ProactiveAlertRuleRow)obj).Activa = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Activa",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.ProactiveAlertRuleRow).GetProperty("Activa", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(bool), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            properties[4] = JsonMetadataServices.CreatePropertyInfo(options, info4);
            JsonPropertyInfoValues<string> info5 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.ProactiveAlertRuleRow),
                Converter = null,
                Getter = static obj => ((global::MileTo.ProactiveAlertRuleRow)obj).Severidad,
                Setter = static (obj, value) => ((global::MileTo.ProactiveAlertRuleRow)obj).Severidad = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Severidad",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.ProactiveAlertRuleRow).GetProperty("Severidad", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            properties[5] = JsonMetadataServices.CreatePropertyInfo(options, info5);
            properties[5].IsGetNullable = false;
            properties[5].IsSetNullable = false;
            JsonPropertyInfoValues<string> info6 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.ProactiveAlertRuleRow),
                Converter = null,
                Getter = static obj => ((global::MileTo.ProactiveAlertRuleRow)obj).Mensaje,
                Setter = static (obj, value) => ((global::MileTo.ProactiveAlertRuleRow)obj).Mensaje = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Mensaje",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.ProactiveAlertRuleRow).GetProperty("Mensaje", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            properties[6] = JsonMetadataServices.CreatePropertyInfo(options, info6);
            properties[6].IsGetNullable = false;
            properties[6].IsSetNullable = false;
            // The array order is the order in which members are written when the serializer works
            // from metadata rather than the write handler.
            return properties;
        }

        /// <summary>
        /// Writes a ProactiveAlertRuleRow straight to the writer, using the names held in the
        /// PropName_ fields and skipping the per-property descriptors. A null row becomes a JSON
        /// null rather than an empty object. Members are written in the same order as in
        /// ProactiveAlertRuleRowPropInit, and the two must be kept in step.
        /// </summary>
        private void ProactiveAlertRuleRowSerializeHandler(Utf8JsonWriter writer, global::MileTo.ProactiveAlertRuleRow? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_Id, value.Id);
            writer.WriteString(PropName_Nombre, value.Nombre);
            writer.WriteString(PropName_Tipo, value.Tipo);
            // Umbral is written as a number and Activa as true or false; these are the row's only
            // non-string members.
            writer.WriteNumber(PropName_Umbral, value.Umbral);
            writer.WriteBoolean(PropName_Activa, value.Activa);
            writer.WriteString(PropName_Severidad, value.Severidad);
            writer.WriteString(PropName_Mensaje, value.Mensaje);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Returns the ProjectAuditEntryRow type info for this context's Options. The result is
        /// cached in _ProjectAuditEntryRow, so only the first read goes through Options.GetTypeInfo
        /// and later reads return the same instance. The cast is needed because GetTypeInfo returns
        /// the non-generic JsonTypeInfo.
        /// </summary>
        public JsonTypeInfo<global::MileTo.ProjectAuditEntryRow> ProjectAuditEntryRow
        {
            get => _ProjectAuditEntryRow ??= (JsonTypeInfo<global::MileTo.ProjectAuditEntryRow>)Options.GetTypeInfo(typeof(global::MileTo.ProjectAuditEntryRow));
        }
        /// <summary>
        /// Same pattern as Create_ProactiveAlertRuleRow. A converter registered on the options
        /// takes precedence; otherwise object metadata is assembled from the parameterless
        /// constructor, ProjectAuditEntryRowPropInit and ProjectAuditEntryRowSerializeHandler.
        /// </summary>
        private JsonTypeInfo<global::MileTo.ProjectAuditEntryRow> Create_ProjectAuditEntryRow(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::MileTo.ProjectAuditEntryRow>(options, out JsonTypeInfo<global::MileTo.ProjectAuditEntryRow> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::MileTo.ProjectAuditEntryRow> objectInfo = new JsonObjectInfoValues<global::MileTo.ProjectAuditEntryRow>
                {
                    ObjectCreator = static () => new global::MileTo.ProjectAuditEntryRow(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => ProjectAuditEntryRowPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::MileTo.ProjectAuditEntryRow).GetConstructor(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = ProjectAuditEntryRowSerializeHandler
                };
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::MileTo.ProjectAuditEntryRow>(options, objectInfo);
                // As above, null leaves number handling to the options.
                jsonTypeInfo.NumberHandling = null;
            }

            // Stamped on both branches, as for ProactiveAlertRuleRow.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
