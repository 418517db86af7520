/*
 * Supplies System.Text.Json contract metadata for SistemaCircuitoSC, SistemaSC and
 * SolicitudItemRow. Each public accessor asks Options.GetTypeInfo for its type and caches the cast
 * result in a field. GetTypeInfo comes back to the matching Create_ factory. That factory either
 * takes over a converter registered at runtime in the options or builds object metadata. The
 * object metadata wires in a parameterless creator, a lazily run PropInit that describes each
 * property, and a SerializeHandler that writes the JSON object directly.
 */
namespace MileTo
{
    public sealed partial class ProjectFileDataJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Describes SistemaCircuitoSC's two string properties, Codigo at index 0 and Nombre at
        /// index 1. Each getter and setter casts the untyped object back to SistemaCircuitoSC, so
        /// this list may only be attached to metadata for that type.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] SistemaCircuitoSCPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The length must equal the number of descriptors filled below, because every slot is
            // assigned exactly once by index.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];
            
            // A null Converter lets the options supply the string converter. A null
            // JsonPropertyName makes the JSON name come from PropertyName, adjusted by any naming
            // policy in the options. The reflection lookup in AttributeProviderFactory runs only
            // when attributes are requested.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.SistemaCircuitoSC),
                Converter = null,
                Getter = static obj => ((global::MileTo.SistemaCircuitoSC)obj).Codigo,
                Setter = static (obj, value) => ((global::MileTo.SistemaCircuitoSC)obj).Codigo = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Codigo",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.SistemaCircuitoSC).GetProperty("Codigo", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            // _SistemaCircuitoSC_Codigo_PropertyInfo
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            
            // These flags mark Codigo as a non-nullable reference. When the options enforce
            // nullable annotations, writing or reading a null Codigo then fails instead of passing
            // silently.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;
            // Built the same way as Codigo, but bound to Nombre and stored at index 1.
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.SistemaCircuitoSC),
                Converter = null,
                Getter = static obj => ((global::MileTo.SistemaCircuitoSC)obj).Nombre,
                Setter = static (obj, value) => ((global::MileTo.SistemaCircuitoSC)obj).Nombre = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Nombre",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.SistemaCircuitoSC).GetProperty("Nombre", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            // _SistemaCircuitoSC_Nombre_PropertyInfo
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
            
            // Applies the same non-nullable marking to Nombre that Codigo received.
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;
            
            return properties;
        }
		
        /// <summary>
        /// Writes a SistemaCircuitoSC directly, without going through the property descriptors. The
        /// member names come from the PropName_ values rather than from the descriptors, so
        /// renaming or adding a property means changing both this method and
        /// SistemaCircuitoSCPropInit. For example, Codigo "A1" and Nombre "Norte" produce one
        /// object holding two string members in that order.
        /// </summary>
        private void SistemaCircuitoSCSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::MileTo.SistemaCircuitoSC? value)
        {
            // A null instance becomes a JSON null literal rather than an empty object.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            
            writer.WriteStartObject();
            
            // If Codigo holds null despite its annotation, WriteString emits a JSON null for that
            // member; this writer does not check nullability.
            writer.WriteString(PropName_Codigo, value.Codigo);
            writer.WriteString(PropName_Nombre, value.Nombre);
            
            writer.WriteEndObject();
        }
        
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MileTo.SistemaSC> SistemaSC
        {
            // The first read resolves through the options, which route back into Create_SistemaSC,
            // and stores the result. Later reads return the cached instance. There is no lock, so
            // concurrent first reads may each resolve, and the last store wins.
            get => _SistemaSC ?? (_SistemaSC = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MileTo.SistemaSC>)Options.GetTypeInfo(typeof(global::MileTo.SistemaSC)));
        }
        
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MileTo.SistemaSC> Create_SistemaSC(global::System.Text.Json.JsonSerializerOptions options)
        {
            // When the options carry a converter for SistemaSC added at runtime, its metadata is
            // used and the object description below is skipped. OriginatingResolver is still set
            // in both cases.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::MileTo.SistemaSC>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MileTo.SistemaSC> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::MileTo.SistemaSC>
                {
                    // Without a parameterized constructor, deserialization creates an empty
                    // SistemaSC and then assigns each property through its setter.
                    ObjectCreator = static () => new global::MileTo.SistemaSC(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => SistemaSCPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::MileTo.SistemaSC).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = SistemaSCSerializeHandler
                };
                
                // Combines the creator, the property initializer and the fast writer into one
                // JsonTypeInfo bound to these options.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::MileTo.SistemaSC>(options, objectInfo);
                // Default leaves quoted-number and named-literal handling to the options instead
                // of overriding it for this type.
                jsonTypeInfo.NumberHandling = default;
            }

            // Records this context as the source, so the options can link the metadata back to the
            // resolver that produced it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Describes SistemaSC in index order: Nombre and Descripcion as strings, then
        /// NumConductores and MermaPct as decimals. The array length of 4 must match that count.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] SistemaSCPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[4];
            
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.SistemaSC),
                Converter = null,
                Getter = static obj => ((global::MileTo.SistemaSC)obj).Nombre,
                Setter = static (obj, value) => ((global::MileTo.SistemaSC)obj).Nombre = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Nombre",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.SistemaSC).GetProperty("Nombre", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            // _SistemaSC_Nombre_PropertyInfo
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;
            // Same pattern as Nombre, bound to Descripcion at index 1.
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.SistemaSC),
                Converter = null,
                Getter = static obj => ((global::MileTo.SistemaSC)obj).Descripcion,
                Setter = static (obj, value) => ((global::MileTo.SistemaSC)obj).Descripcion = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Descripcion",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.SistemaSC).GetProperty("Descripcion", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            // _SistemaSC_Descripcion_PropertyInfo
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
            
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;
            // NumConductores is a decimal, so it needs no nullability flags. A value type can
            // never hold null, which is why only the two string descriptors set them.
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<decimal>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.SistemaSC),
                Converter = null,
                Getter = static obj => ((global::MileTo.SistemaSC)obj).NumConductores,
                Setter = static (obj, value) => ((global::MileTo.SistemaSC)obj).NumConductores = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "NumConductores",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.SistemaSC).GetProperty("NumConductores", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(decimal), global::System.Array.Empty<global::System.Type>(), null),
            };
            // _SistemaSC_NumConductores_PropertyInfo
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);
            
            // MermaPct follows the same decimal pattern and fills the last slot, index 3.
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<decimal>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.SistemaSC),
                Converter = null,
                Getter = static obj => ((global::MileTo.SistemaSC)obj).MermaPct,
                Setter = static (obj, value) => ((global::MileTo.SistemaSC)obj).MermaPct = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "MermaPct",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.SistemaSC).GetProperty("MermaPct", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(decimal), global::System.Array.Empty<global::System.Type>(), null),
            };
            // _SistemaSC_MermaPct_PropertyInfo
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);
            
            return properties;
        }
		
        /// <summary>
        /// Fast writer for SistemaSC. It emits Nombre, Descripcion, NumConductores and MermaPct in
        /// that fixed order. Like the other writer, it must be kept in step with SistemaSCPropInit
        /// whenever a property changes.
        /// </summary>
        private void SistemaSCSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::MileTo.SistemaSC? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            
            writer.WriteStartObject();
            
            writer.WriteString(PropName_Nombre, value.Nombre);
            writer.WriteString(PropName_Descripcion, value.Descripcion);
            // Decimals are written as bare JSON numbers, so a NumConductores of 3 with MermaPct
            // 2.5 appear as 3 and 2.5. This path never quotes them.
            writer.WriteNumber(PropName_NumConductores, value.NumConductores);
            writer.WriteNumber(PropName_MermaPct, value.MermaPct);
            
            writer.WriteEndObject();
        }
        
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MileTo.SolicitudItemRow> SolicitudItemRow
        {
            // Same lazy caching as SistemaSC: the options resolve through Create_SolicitudItemRow,
            // and the cast relies on that factory returning the generic JsonTypeInfo for
            // SolicitudItemRow.
            get => _SolicitudItemRow ?? (_SolicitudItemRow = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MileTo.SolicitudItemRow>)Options.GetTypeInfo(typeof(global::MileTo.SolicitudItemRow)));
        }
        
        /// <summary>
        /// Same two-way choice as Create_SistemaSC. A runtime converter's metadata wins; otherwise
        /// object metadata is built around a parameterless SolicitudItemRow and its own property
        /// initializer and writer.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MileTo.SolicitudItemRow> Create_SolicitudItemRow(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::MileTo.SolicitudItemRow>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MileTo.SolicitudItemRow> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::MileTo.SolicitudItemRow>
                {
                    // Deserialization depends on SolicitudItemRow keeping an accessible
                    // parameterless constructor, because no constructor-parameter metadata is
                    // supplied.
                    ObjectCreator = static () => new global::MileTo.SolicitudItemRow(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => SolicitudItemRowPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::MileTo.SolicitudItemRow).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = SolicitudItemRowSerializeHandler
                };
                
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::MileTo.SolicitudItemRow>(options, objectInfo);
                // As for SistemaSC, number handling is left to the options rather than fixed for
                // this type.
                jsonTypeInfo.NumberHandling = default;
            }

            // Marking this context as the originating resolver on both branches keeps the cached
            // metadata tied to this context.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
