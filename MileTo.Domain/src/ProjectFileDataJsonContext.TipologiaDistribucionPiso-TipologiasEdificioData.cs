/*
 * Supplies System.Text.Json serialization metadata for TipologiaDistribucionPiso,
 * TipologiaRecursoItem and TipologiasEdificioData as part of the ProjectFileDataJsonContext
 * partial class. The public TypeInfo properties resolve through Options on first read and keep the
 * result in a backing field. Each Create_ method builds object metadata from three parts: a
 * parameterless constructor, a deferred PropInit call that lists every property with typed getters
 * and setters, and a SerializeHandler that writes the object directly. In PropInit, the order of
 * the array entries matches the order of the writes in the handler. Adding, renaming or reordering
 * a property means changing both places together.
 */
namespace MileTo
{
    using System;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Metadata;

    public sealed partial class ProjectFileDataJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Builds the metadata for the five serializable properties of TipologiaDistribucionPiso:
        /// four strings and one int. The options passed in are the ones captured by the type's
        /// object metadata. Each entry carries a cast-based getter and setter, so reading and
        /// writing need no reflection. Reflection is used only when attribute data is requested
        /// through AttributeProviderFactory.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] TipologiaDistribucionPisoPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The array length must equal the number of entries filled below. An unfilled slot
            // stays null, and a sixth assignment would throw IndexOutOfRangeException.
            JsonPropertyInfo[] properties = new JsonPropertyInfo[5];
            // JsonPropertyName is null, so the JSON name comes from PropertyName "Id" after any
            // naming policy in the options is applied. IgnoreCondition and NumberHandling are left
            // at default, so the options-level settings govern them. The AttributeProviderFactory
            // looks up the public or non-public instance property "Id" of type string, and
            // GetProperty returns null if no such property exists.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> {IsProperty = true, IsPublic = true, IsVirtual = false, DeclaringType = typeof(global::MileTo.TipologiaDistribucionPiso), Converter = null, Getter = static obj => ((TipologiaDistribucionPiso)obj).Id, Setter = static (obj, value) => ((TipologiaDistribucionPiso)obj).Id = value, IgnoreCondition = default, HasJsonInclude = default, IsExtensionData = default, NumberHandling = default, PropertyName = "Id", JsonPropertyName = null, AttributeProviderFactory = static () => typeof(global::MileTo.TipologiaDistribucionPiso).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null)};
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            // Marks Id as non-nullable for both reading and writing. These flags take effect only
            // when the options enable RespectNullableAnnotations. In that case a null Id on write,
            // or a JSON null on read, is rejected instead of passed through.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;
            // ZonaId follows the same pattern as Id. It has its own getter, setter and reflection
            // lookup keyed by the name "ZonaId".
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> {IsProperty = true, IsPublic = true, IsVirtual = false, DeclaringType = typeof(global::MileTo.TipologiaDistribucionPiso), Converter = null, Getter = static obj => ((TipologiaDistribucionPiso)obj).ZonaId, Setter = static (obj, value) => ((TipologiaDistribucionPiso)obj).ZonaId = value, IgnoreCondition = default, HasJsonInclude = default, IsExtensionData = default, NumberHandling = default, PropertyName = "ZonaId", JsonPropertyName = null, AttributeProviderFactory = static () => typeof(global::MileTo.TipologiaDistribucionPiso).GetProperty("ZonaId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null)};
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> {IsProperty = true, IsPublic = true, IsVirtual = false, DeclaringType = typeof(global::MileTo.TipologiaDistribucionPiso), Converter = null, Getter = static obj => ((TipologiaDistribucionPiso)obj).ZonaNombre, Setter = static (obj, value) => ((TipologiaDistribucionPiso)obj).ZonaNombre = value, IgnoreCondition = default, HasJsonInclude = default, IsExtensionData = default, NumberHandling = default, PropertyName = "ZonaNombre", JsonPropertyName = null, AttributeProviderFactory = static () => typeof(global::MileTo.TipologiaDistribucionPiso).GetProperty("ZonaNombre", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null)};
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info2);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> {IsProperty = true, IsPublic = true, IsVirtual = false, DeclaringType = typeof(global::MileTo.TipologiaDistribucionPiso), Converter = null, Getter = static obj => ((TipologiaDistribucionPiso)obj).TipologiaId, Setter = static (obj, value) => ((TipologiaDistribucionPiso)obj).TipologiaId = value, IgnoreCondition = default, HasJsonInclude = default, IsExtensionData = default, NumberHandling = default, PropertyName = "TipologiaId", JsonPropertyName = null, AttributeProviderFactory = static () => typeof(global::MileTo.TipologiaDistribucionPiso).GetProperty("TipologiaId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null)};
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info3);
            properties[3].IsGetNullable = false;
            properties[3].IsSetNullable = false;
            // CantidadDeptos is an int, a value type, so its entry sets no nullability flags.
            // Because NumberHandling is default, quoted numbers such as "3" are accepted only if
            // the options allow reading numbers from strings.
            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int> {IsProperty = true, IsPublic = true, IsVirtual = false, DeclaringType = typeof(global::MileTo.TipologiaDistribucionPiso), Converter = null, Getter = static obj => ((TipologiaDistribucionPiso)obj).CantidadDeptos, Setter = static (obj, value) => ((TipologiaDistribucionPiso)obj).CantidadDeptos = value, IgnoreCondition = default, HasJsonInclude = default, IsExtensionData = default, NumberHandling = default, PropertyName = "CantidadDeptos", JsonPropertyName = null, AttributeProviderFactory = static () => typeof(global::MileTo.TipologiaDistribucionPiso).GetProperty("CantidadDeptos", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(int), global::System.Array.Empty<global::System.Type>(), modifiers: null)};
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info4);
            return properties;
        }
        /// <summary>
        /// Writes a TipologiaDistribucionPiso straight to the writer without going through the
        /// property metadata. Properties come out in a fixed order that matches the indices in
        /// TipologiaDistribucionPisoPropInit. The PropName_ fields supply the pre-encoded property
        /// names.
        /// </summary>
        private void TipologiaDistribucionPisoSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::MileTo.TipologiaDistribucionPiso? value)
        {
            // A null instance becomes a JSON null literal rather than an empty object, and nothing
            // else is written.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // The string overload of WriteString writes a JSON null when the value is null. It
            // does not skip the property. For example, an instance with Id "a", ZonaId "z",
            // ZonaNombre null, TipologiaId "t" and CantidadDeptos 3 yields values "a", "z", null,
            // "t", 3, in that order.
            writer.WriteString(PropName_Id, value.Id);
            writer.WriteString(PropName_ZonaId, value.ZonaId);
            writer.WriteString(PropName_ZonaNombre, value.ZonaNombre);
            writer.WriteString(PropName_TipologiaId, value.TipologiaId);
            // The int is written as a bare JSON number. For example, 3 becomes 3 and not "3",
            // whatever the number handling in the options.
            writer.WriteNumber(PropName_CantidadDeptos, value.CantidadDeptos);
            writer.WriteEndObject();
        }

        /// <summary>
        /// The first read asks Options for the TipologiaRecursoItem metadata and stores it in
        /// _TipologiaRecursoItem. Later reads return that same instance. The ??= is not atomic, so
        /// concurrent first reads may each resolve once, and the last assignment is the one kept.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MileTo.TipologiaRecursoItem> TipologiaRecursoItem
        {
            get => _TipologiaRecursoItem ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MileTo.TipologiaRecursoItem>)Options.GetTypeInfo(typeof(global::MileTo.TipologiaRecursoItem));
        }

        /// <summary>
        /// Returns the TipologiaRecursoItem metadata for the given options. If the options supply a
        /// runtime custom converter for the type, that metadata is used as is. Otherwise object
        /// metadata is built from the constructor, the property list and the serialize handler
        /// defined here.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MileTo.TipologiaRecursoItem> Create_TipologiaRecursoItem(global::System.Text.Json.JsonSerializerOptions options)
        {
            // When TryGetTypeInfoForRuntimeCustomConverter succeeds, the whole block is skipped.
            // In that case the property list and SerializeHandler below are never attached.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::MileTo.TipologiaRecursoItem>(options, out JsonTypeInfo<global::MileTo.TipologiaRecursoItem> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::MileTo.TipologiaRecursoItem>
                {
                    // Deserialization creates instances only through the parameterless
                    // constructor, then fills them with the property setters.
                    // ObjectWithParameterizedConstructorCreator is null, so no constructor
                    // parameters are ever bound.
                    ObjectCreator = static () => new global::MileTo.TipologiaRecursoItem(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => TipologiaRecursoItemPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = () => typeof(global::MileTo.TipologiaRecursoItem).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = TipologiaRecursoItemSerializeHandler
                };

                // Combines the creator, the deferred property initializer and the handler into a
                // JsonTypeInfo bound to these options.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::MileTo.TipologiaRecursoItem>(options, objectInfo);
                // Default type-level number handling leaves the options-level setting in charge of
                // the decimal properties.
                jsonTypeInfo.NumberHandling = default;
            }

            // Set in both branches, so every returned TypeInfo records this context as the
            // resolver that produced it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Lists the nine serializable properties of TipologiaRecursoItem: six strings and three
        /// decimals. The local info names start at info2, while the array slots start at 0, so each
        /// infoN lands in properties[N-2].
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] TipologiaRecursoItemPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // Nine slots, one for each property assigned below, in the same order as the writes in
            // TipologiaRecursoItemSerializeHandler.
            var properties = new JsonPropertyInfo[9];

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.TipologiaRecursoItem),
                Converter = null,
                Getter = static obj => ((global::MileTo.TipologiaRecursoItem)obj).Id,
                Setter = static (obj, value) => ((global::MileTo.TipologiaRecursoItem)obj).Id = value,
                IgnoreCondition = default,
                HasJsonInclude = default,
                IsExtensionData = default,
                NumberHandling = default,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.TipologiaRecursoItem).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            // Id goes into slot 0 even though its values object is named info2.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info2);
            // Id is declared non-nullable for get and set. This matters only when the options
            // respect nullable annotations.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.TipologiaRecursoItem),
                Converter = null,
                Getter = static obj => ((global::MileTo.TipologiaRecursoItem)obj).Codigo,
                Setter = static (obj, value) => ((global::MileTo.TipologiaRecursoItem)obj).Codigo = value,
                IgnoreCondition = default,
                HasJsonInclude = default,
                IsExtensionData = default,
                NumberHandling = default,
                PropertyName = "Codigo",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.TipologiaRecursoItem).GetProperty("Codigo", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            // Codigo fills slot 1 with the same non-nullable string settings as Id.
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info3);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;
            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.TipologiaRecursoItem),
                Converter = null,
                Getter = static obj => ((global::MileTo.TipologiaRecursoItem)obj).Descripcion,
                Setter = static (obj, value) => ((global::MileTo.TipologiaRecursoItem)obj).Descripcion = value,
                IgnoreCondition = default,
                HasJsonInclude = default,
                IsExtensionData = default,
                NumberHandling = default,
                PropertyName = "Descripcion",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.TipologiaRecursoItem).GetProperty("Descripcion", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            // Descripcion fills slot 2.
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info4);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;
            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.TipologiaRecursoItem),
                Converter = null,
                Getter = static obj => ((global::MileTo.TipologiaRecursoItem)obj).Unidad,
                Setter = static (obj, value) => ((global::MileTo.TipologiaRecursoItem)obj).Unidad = value,
                IgnoreCondition = default,
                HasJsonInclude = default,
                IsExtensionData = default,
                NumberHandling = default,
                PropertyName = "Unidad",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.TipologiaRecursoItem).GetProperty("Unidad", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            // Unidad fills slot 3.
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info5);
            properties[3].IsGetNullable = false;
            properties[3].IsSetNullable = false;
            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.TipologiaRecursoItem),
                Converter = null,
                Getter = static obj => ((global::MileTo.TipologiaRecursoItem)obj).Categoria,
                Setter = static (obj, value) => ((global::MileTo.TipologiaRecursoItem)obj).Categoria = value,
                IgnoreCondition = default,
                HasJsonInclude = default,
                IsExtensionData = default,
                NumberHandling = default,
                PropertyName = "Categoria",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.TipologiaRecursoItem).GetProperty("Categoria", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            // Categoria fills slot 4, which is the last of the string properties before the
            // decimal ones.
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info6);
            properties[4].IsGetNullable = false;
            properties[4].IsSetNullable = false;
            // CantidadPorDepto is the first of three decimal properties. As value types, they get
            // no nullability flags after CreatePropertyInfo.
            var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<decimal>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.TipologiaRecursoItem),
                Converter = null,
                Getter = static obj => ((global::MileTo.TipologiaRecursoItem)obj).CantidadPorDepto,
                Setter = static (obj, value) => ((global::MileTo.TipologiaRecursoItem)obj).CantidadPorDepto = value,
                IgnoreCondition = default,
                HasJsonInclude = default,
                IsExtensionData = default,
                NumberHandling = default,
                PropertyName = "CantidadPorDepto",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.TipologiaRecursoItem).GetProperty("CantidadPorDepto", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(decimal), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            // Slot 5 holds CantidadPorDepto.
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<decimal>(options, info7);
            // MatClp follows the same decimal pattern, with its own getter and setter.
            var info8 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<decimal>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.TipologiaRecursoItem),
                Converter = null,
                Getter = static obj => ((global::MileTo.TipologiaRecursoItem)obj).MatClp,
                Setter = static (obj, value) => ((global::MileTo.TipologiaRecursoItem)obj).MatClp = value,
                IgnoreCondition = default,
                HasJsonInclude = default,
                IsExtensionData = default,
                NumberHandling = default,
                PropertyName = "MatClp",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.TipologiaRecursoItem).GetProperty("MatClp", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(decimal), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            // Slot 6 holds MatClp.
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<decimal>(options, info8);
            var info9 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<decimal>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.TipologiaRecursoItem),
                Converter = null,
                Getter = static obj => ((global::MileTo.TipologiaRecursoItem)obj).MoClp,
                Setter = static (obj, value) => ((global::MileTo.TipologiaRecursoItem)obj).MoClp = value,
                IgnoreCondition = default,
                HasJsonInclude = default,
                IsExtensionData = default,
                NumberHandling = default,
                PropertyName = "MoClp",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.TipologiaRecursoItem).GetProperty("MoClp", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(decimal), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            // Slot 7 holds MoClp, the last decimal property.
            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<decimal>(options, info9);
            // PartidaCodigo returns to the string pattern and again gets non-nullable flags.
            var info10 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.TipologiaRecursoItem),
                Converter = null,
                Getter = static obj => ((global::MileTo.TipologiaRecursoItem)obj).PartidaCodigo,
                Setter = static (obj, value) => ((global::MileTo.TipologiaRecursoItem)obj).PartidaCodigo = value,
                IgnoreCondition = default,
                HasJsonInclude = default,
                IsExtensionData = default,
                NumberHandling = default,
                PropertyName = "PartidaCodigo",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.TipologiaRecursoItem).GetProperty("PartidaCodigo", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            // Slot 8 is the final entry, so every index from 0 to 8 is now filled before the array
            // is returned.
            properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info10);
            properties[8].IsGetNullable = false;
            properties[8].IsSetNullable = false;
            return properties;
        }
        /// <summary>
        /// Writes a TipologiaRecursoItem as one JSON object in the same nine-property order as
        /// TipologiaRecursoItemPropInit. A null instance becomes a JSON null.
        /// </summary>
        private void TipologiaRecursoItemSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::MileTo.TipologiaRecursoItem? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // Each string is written through the overload that emits JSON null for a null value.
            // No property is ever omitted.
            writer.WriteString(PropName_Id, value.Id);
            writer.WriteString(PropName_Codigo, value.Codigo);
            writer.WriteString(PropName_Descripcion, value.Descripcion);
            writer.WriteString(PropName_Unidad, value.Unidad);
            writer.WriteString(PropName_Categoria, value.Categoria);
            // Decimals are written as JSON numbers with decimal precision. For example,
            // CantidadPorDepto 2.5m is written as 2.5, and MatClp 1250.5m as 1250.5.
            writer.WriteNumber(PropName_CantidadPorDepto, value.CantidadPorDepto);
            writer.WriteNumber(PropName_MatClp, value.MatClp);
            writer.WriteNumber(PropName_MoClp, value.MoClp);
            // PartidaCodigo is written last, just before the object is closed.
            writer.WriteString(PropName_PartidaCodigo, value.PartidaCodigo);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Resolves the TipologiasEdificioData metadata from Options on first access and caches it
        /// in _TipologiasEdificioData. Later reads return that same instance.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MileTo.TipologiasEdificioData> TipologiasEdificioData
        {
            get => _TipologiasEdificioData ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MileTo.TipologiasEdificioData>)Options.GetTypeInfo(typeof(global::MileTo.TipologiasEdificioData));
        }

        /// <summary>
        /// Follows the same steps as Create_TipologiaRecursoItem, applied to
        /// TipologiasEdificioData. A runtime custom converter in the options takes priority, and
        /// otherwise object metadata is assembled from the pieces below.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MileTo.TipologiasEdificioData> Create_TipologiasEdificioData(global::System.Text.Json.JsonSerializerOptions options)
        {
            // If the options supply a converter for TipologiasEdificioData, that metadata is kept
            // and the object description below is skipped.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::MileTo.TipologiasEdificioData>(options, out JsonTypeInfo<global::MileTo.TipologiasEdificioData> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::MileTo.TipologiasEdificioData>
                {
                    // Deserialization starts from a new TipologiasEdificioData made with its
                    // parameterless constructor, then assigns properties through their setters.
                    ObjectCreator = static () => new global::MileTo.TipologiasEdificioData(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => TipologiasEdificioDataPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = () => typeof(global::MileTo.TipologiasEdificioData).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = TipologiasEdificioDataSerializeHandler
                };

                // Binds the assembled description to these options. The type-level NumberHandling
                // is then reset to default, so the options-level setting applies.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::MileTo.TipologiasEdificioData>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }

            // Marks this context as the originating resolver in both branches before the metadata
            // is returned.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
