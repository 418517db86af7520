namespace MileTo
{
    #nullable enable annotations
    #nullable disable warnings
    #pragma warning disable 219, 162
    public sealed partial class ProjectFileDataJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private void MoIndirectaRowSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::MileTo.MoIndirectaRow value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_Id, value.Id);
            writer.WriteString(PropName_Cargo, value.Cargo);
            writer.WriteString(PropName_Tag, value.Tag);
            writer.WriteNumber(PropName_Dotacion, value.Dotacion);
            writer.WriteNumber(PropName_SueldoMensualClp, value.SueldoMensualClp);
            writer.WriteNumber(PropName_FraccionObra, value.FraccionObra);
            writer.WriteNumber(PropName_FraccionEfectiva, value.FraccionEfectiva);
            writer.WritePropertyName(PropName_DotacionMensual);
            ListInt32SerializeHandler(writer, value.DotacionMensual);
            writer.WriteEndObject();
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MileTo.MoProjectionTaskRow> MoProjectionTaskRow
            => _MoProjectionTaskRow ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MileTo.MoProjectionTaskRow>)Options.GetTypeInfo(typeof(global::MileTo.MoProjectionTaskRow));

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MileTo.MoProjectionTaskRow> Create_MoProjectionTaskRow(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::MileTo.MoProjectionTaskRow>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MileTo.MoProjectionTaskRow> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::MileTo.MoProjectionTaskRow>
                {
                    ObjectCreator = () => new global::MileTo.MoProjectionTaskRow(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => MoProjectionTaskRowPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = () => typeof(global::MileTo.MoProjectionTaskRow).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = MoProjectionTaskRowSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::MileTo.MoProjectionTaskRow>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] MoProjectionTaskRowPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[3];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.MoProjectionTaskRow),
                Converter = null,
                Getter = static obj => ((global::MileTo.MoProjectionTaskRow)obj).Id,
                Setter = static (obj, value) => ((global::MileTo.MoProjectionTaskRow)obj).Id = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.MoProjectionTaskRow).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.MoProjectionTaskRow),
                Converter = null,
                Getter = static obj => ((global::MileTo.MoProjectionTaskRow)obj).Nombre,
                Setter = static (obj, value) => ((global::MileTo.MoProjectionTaskRow)obj).Nombre = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Nombre",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.MoProjectionTaskRow).GetProperty("Nombre", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int[]>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.MoProjectionTaskRow),
                Converter = null,
                Getter = static obj => ((global::MileTo.MoProjectionTaskRow)obj).CantidadesMensuales,
                Setter = static (obj, value) => ((global::MileTo.MoProjectionTaskRow)obj).CantidadesMensuales = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CantidadesMensuales",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.MoProjectionTaskRow).GetProperty("CantidadesMensuales", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(int[]), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int[]>(options, info2);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            return properties;
        }

        private void MoProjectionTaskRowSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::MileTo.MoProjectionTaskRow value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_Id, value.Id);
            writer.WriteString(PropName_Nombre, value.Nombre);
            writer.WritePropertyName(PropName_CantidadesMensuales);
            Int32ArraySerializeHandler(writer, value.CantidadesMensuales);
            writer.WriteEndObject();
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MileTo.NegotiatedDiscountRow> NegotiatedDiscountRow
            => _NegotiatedDiscountRow ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MileTo.NegotiatedDiscountRow>)Options.GetTypeInfo(typeof(global::MileTo.NegotiatedDiscountRow));

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MileTo.NegotiatedDiscountRow> Create_NegotiatedDiscountRow(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::MileTo.NegotiatedDiscountRow>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MileTo.NegotiatedDiscountRow> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::MileTo.NegotiatedDiscountRow>
                {
                    ObjectCreator = () => new global::MileTo.NegotiatedDiscountRow(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => NegotiatedDiscountRowPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = () => typeof(global::MileTo.NegotiatedDiscountRow).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = NegotiatedDiscountRowSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::MileTo.NegotiatedDiscountRow>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] NegotiatedDiscountRowPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[4];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.NegotiatedDiscountRow),
                Converter = null,
                Getter = static obj => ((global::MileTo.NegotiatedDiscountRow)obj).Id,
                Setter = static (obj, value) => ((global::MileTo.NegotiatedDiscountRow)obj).Id = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.NegotiatedDiscountRow).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.NegotiatedDiscountRow),
                Converter = null,
                Getter = static obj => ((global::MileTo.NegotiatedDiscountRow)obj).Codigo,
                Setter = static (obj, value) => ((global::MileTo.NegotiatedDiscountRow)obj).Codigo = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Codigo",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.NegotiatedDiscountRow).GetProperty("Codigo", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.NegotiatedDiscountRow),
                Converter = null,
                Getter = static obj => ((global::MileTo.NegotiatedDiscountRow)obj).Descripcion,
                Setter = static (obj, value) => ((global::MileTo.NegotiatedDiscountRow)obj).Descripcion = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Descripcion",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.NegotiatedDiscountRow).GetProperty("Descripcion", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info2);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<decimal>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.NegotiatedDiscountRow),
                Converter = null,
                Getter = static obj => ((global::MileTo.NegotiatedDiscountRow)obj).DescuentoPct,
                Setter = static (obj, value) => ((global::MileTo.NegotiatedDiscountRow)obj).DescuentoPct = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "DescuentoPct",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.NegotiatedDiscountRow).GetProperty("DescuentoPct", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(decimal), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<decimal>(options, info3);

            return properties;
        }

        private void NegotiatedDiscountRowSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::MileTo.NegotiatedDiscountRow value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_Id, value.Id);
            writer.WriteString(PropName_Codigo, value.Codigo);
            writer.WriteString(PropName_Descripcion, value.Descripcion);
            writer.WriteNumber(PropName_DescuentoPct, value.DescuentoPct);
            writer.WriteEndObject();
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MileTo.OfferPdfSettings> OfferPdfSettings
            => _OfferPdfSettings ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MileTo.OfferPdfSettings>)Options.GetTypeInfo(typeof(global::MileTo.OfferPdfSettings));

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MileTo.OfferPdfSettings> Create_OfferPdfSettings(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::MileTo.OfferPdfSettings>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MileTo.OfferPdfSettings> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::MileTo.OfferPdfSettings>
                {
                    ObjectCreator = () => new global::MileTo.OfferPdfSettings(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => OfferPdfSettingsPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = () => typeof(global::MileTo.OfferPdfSettings).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = OfferPdfSettingsSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::MileTo.OfferPdfSettings>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
#pragma warning restore 219, 162
#nullable restore
