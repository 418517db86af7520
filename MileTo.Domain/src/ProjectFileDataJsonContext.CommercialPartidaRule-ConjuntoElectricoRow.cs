/*
 * Supplies System.Text.Json metadata and write paths for a rule record and two types it sits
 * beside, as one part of a serializer context class. CommercialPartidaRulePropInit describes the
 * rule's eleven properties with typed getter and setter delegates.
 * CommercialPartidaRuleSerializeHandler writes the same object straight to a Utf8JsonWriter in a
 * fixed order, passing the nested Model to its own type info. The CommercialProfile and
 * ConjuntoElectricoRow properties cache type info fetched from Options on first read, and their
 * Create_ methods build it unless the options register a runtime custom converter. Both Create_
 * methods stamp the result with this context as its originating resolver.
 */
#pragma warning disable CS9113

namespace MileTo
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Metadata;

    public sealed partial class ProjectFileDataJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Returns one descriptor per CommercialPartidaRule property, filling slots 0 to 10 in the
        /// same order the serialize handler writes them; a new property needs a larger array and a
        /// new slot here. JsonPropertyName is left null throughout, so no name override is set on
        /// any property.
        /// </summary>
        private static JsonPropertyInfo[] CommercialPartidaRulePropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[11];
            // PartidaId is a Guid. The AttributeProviderFactory lambda runs its reflection lookup
            // only when something invokes it, not while this method builds the array.
            var info0 = new JsonPropertyInfoValues<global::System.Guid>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.CommercialPartidaRule),
                Converter = null,
                Getter = static obj => ((global::MileTo.CommercialPartidaRule)obj).PartidaId,
                Setter = static (obj, value) => ((global::MileTo.CommercialPartidaRule)obj).PartidaId = value,
                PropertyName = "PartidaId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.CommercialPartidaRule).GetProperty("PartidaId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Guid), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Converter is null, so CreatePropertyInfo takes the converter for the property type
            // from the options given here.
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
            var info1 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.CommercialPartidaRule),
                Converter = null,
                Getter = static obj => ((global::MileTo.CommercialPartidaRule)obj).UseProjectModel,
                Setter = static (obj, value) => ((global::MileTo.CommercialPartidaRule)obj).UseProjectModel = value,
                PropertyName = "UseProjectModel",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.CommercialPartidaRule).GetProperty("UseProjectModel", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);
            // Model is a nested CommercialCostingModel whose converter also comes from the
            // options, so its format is decided by that type's own metadata.
            var info2 = new JsonPropertyInfoValues<global::MileTo.CommercialCostingModel>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.CommercialPartidaRule),
                Converter = null,
                Getter = static obj => ((global::MileTo.CommercialPartidaRule)obj).Model,
                Setter = static (obj, value) => ((global::MileTo.CommercialPartidaRule)obj).Model = value,
                PropertyName = "Model",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.CommercialPartidaRule).GetProperty("Model", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::MileTo.CommercialCostingModel), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);
            // UnitPriceClp is the first of six decimal properties in slots 3 to 8, and all six are
            // described the same way.
            var info3 = new JsonPropertyInfoValues<decimal>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.CommercialPartidaRule),
                Converter = null,
                Getter = static obj => ((global::MileTo.CommercialPartidaRule)obj).UnitPriceClp,
                Setter = static (obj, value) => ((global::MileTo.CommercialPartidaRule)obj).UnitPriceClp = value,
                PropertyName = "UnitPriceClp",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.CommercialPartidaRule).GetProperty("UnitPriceClp", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(decimal), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);
            var info4 = new JsonPropertyInfoValues<decimal>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.CommercialPartidaRule),
                Converter = null,
                Getter = static obj => ((global::MileTo.CommercialPartidaRule)obj).LumpSumClp,
                Setter = static (obj, value) => ((global::MileTo.CommercialPartidaRule)obj).LumpSumClp = value,
                PropertyName = "LumpSumClp",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.CommercialPartidaRule).GetProperty("LumpSumClp", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(decimal), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[4] = JsonMetadataServices.CreatePropertyInfo(options, info4);
            var info5 = new JsonPropertyInfoValues<decimal>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.CommercialPartidaRule),
                Converter = null,
                Getter = static obj => ((global::MileTo.CommercialPartidaRule)obj).LaborHours,
                Setter = static (obj, value) => ((global::MileTo.CommercialPartidaRule)obj).LaborHours = value,
                PropertyName = "LaborHours",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.CommercialPartidaRule).GetProperty("LaborHours", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(decimal), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[5] = JsonMetadataServices.CreatePropertyInfo(options, info5);
            // LaborHourlyRateClp and LaborHours are stored as separate values; no product or total
            // is derived here.
            var info6 = new JsonPropertyInfoValues<decimal>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.CommercialPartidaRule),
                Converter = null,
                Getter = static obj => ((global::MileTo.CommercialPartidaRule)obj).LaborHourlyRateClp,
                Setter = static (obj, value) => ((global::MileTo.CommercialPartidaRule)obj).LaborHourlyRateClp = value,
                PropertyName = "LaborHourlyRateClp",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.CommercialPartidaRule).GetProperty("LaborHourlyRateClp", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(decimal), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[6] = JsonMetadataServices.CreatePropertyInfo(options, info6);
            var info7 = new JsonPropertyInfoValues<decimal>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.CommercialPartidaRule),
                Converter = null,
                Getter = static obj => ((global::MileTo.CommercialPartidaRule)obj).MaterialsClp,
                Setter = static (obj, value) => ((global::MileTo.CommercialPartidaRule)obj).MaterialsClp = value,
                PropertyName = "MaterialsClp",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.CommercialPartidaRule).GetProperty("MaterialsClp", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(decimal), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[7] = JsonMetadataServices.CreatePropertyInfo(options, info7);
            var info8 = new JsonPropertyInfoValues<decimal>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.CommercialPartidaRule),
                Converter = null,
                Getter = static obj => ((global::MileTo.CommercialPartidaRule)obj).ReimbursableExpensesClp,
                Setter = static (obj, value) => ((global::MileTo.CommercialPartidaRule)obj).ReimbursableExpensesClp = value,
                PropertyName = "ReimbursableExpensesClp",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.CommercialPartidaRule).GetProperty("ReimbursableExpensesClp", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(decimal), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[8] = JsonMetadataServices.CreatePropertyInfo(options, info8);
            // InternalNote is typed string? for the delegates, but the reflection lookup asks for
            // typeof(string) because a nullable annotation on a reference type is not a distinct
            // runtime type.
            var info9 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.CommercialPartidaRule),
                Converter = null,
                Getter = static obj => ((global::MileTo.CommercialPartidaRule)obj).InternalNote,
                Setter = static (obj, value) => ((global::MileTo.CommercialPartidaRule)obj).InternalNote = value,
                PropertyName = "InternalNote",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.CommercialPartidaRule).GetProperty("InternalNote", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            // This overload names the type argument explicitly, so the descriptor is created for
            // string? and takes the nullability flags set just below.
            properties[9] = JsonMetadataServices.CreatePropertyInfo<string?>(options, info9);
            // These two flags are read only when the options enforce nullable annotations; in that
            // mode, setting them false makes a null read from or written to InternalNote fail
            // instead of passing through.
            properties[9].IsGetNullable = false;
            properties[9].IsSetNullable = false;
            // UpdatedAt is a DateTime in slot 10, the last entry in the array.
            var info10 = new JsonPropertyInfoValues<global::System.DateTime>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.CommercialPartidaRule),
                Converter = null,
                Getter = static obj => ((global::MileTo.CommercialPartidaRule)obj).UpdatedAt,
                Setter = static (obj, value) => ((global::MileTo.CommercialPartidaRule)obj).UpdatedAt = value,
                PropertyName = "UpdatedAt",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.CommercialPartidaRule).GetProperty("UpdatedAt", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.DateTime), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[10] = JsonMetadataServices.CreatePropertyInfo(options, info10);
            return properties;
        }

        /// <summary>
        /// Writes a CommercialPartidaRule without consulting the per-property metadata, using the
        /// cached PropName_ names. The order of these calls is the order of the properties in the
        /// output JSON. A null rule becomes the JSON literal null, and nothing else is written for
        /// it.
        /// </summary>
        private void CommercialPartidaRuleSerializeHandler(Utf8JsonWriter writer, global::MileTo.CommercialPartidaRule? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartObject();
            // The Guid goes out as a JSON string, not as a number or byte array.
            writer.WriteString(PropName_PartidaId, value.PartidaId);
            writer.WriteBoolean(PropName_UseProjectModel, value.UseProjectModel);
            // The property name is written first, then the nested value. JsonSerializer.Serialize
            // with the CommercialCostingModel type info writes the value itself, so any converter
            // or handler for that type applies here.
            writer.WritePropertyName(PropName_Model);
            JsonSerializer.Serialize(writer, value.Model, CommercialCostingModel);
            // Decimals are written as JSON numbers. For example, 12500.50 is written as 12500.50
            // and not as a quoted string.
            writer.WriteNumber(PropName_UnitPriceClp, value.UnitPriceClp);
            writer.WriteNumber(PropName_LumpSumClp, value.LumpSumClp);
            writer.WriteNumber(PropName_LaborHours, value.LaborHours);
            writer.WriteNumber(PropName_LaborHourlyRateClp, value.LaborHourlyRateClp);
            writer.WriteNumber(PropName_MaterialsClp, value.MaterialsClp);
            writer.WriteNumber(PropName_ReimbursableExpensesClp, value.ReimbursableExpensesClp);
            // When InternalNote is null, WriteString writes the JSON literal null under the
            // InternalNote name, so the property still appears in the output.
            writer.WriteString(PropName_InternalNote, value.InternalNote);
            // The DateTime is written as an ISO 8601 string.
            writer.WriteString(PropName_UpdatedAt, value.UpdatedAt);
            writer.WriteEndObject();
        }

        /// <summary>
        /// The first read asks Options for the CommercialProfile metadata and stores it in
        /// _CommercialProfile; later reads return the stored instance. The cast relies on the
        /// options returning the typed JsonTypeInfo for that type.
        /// </summary>
        public JsonTypeInfo<global::MileTo.CommercialProfile> CommercialProfile
        {
            get => _CommercialProfile ??= (JsonTypeInfo<global::MileTo.CommercialProfile>)Options.GetTypeInfo(typeof(global::MileTo.CommercialProfile));
        }

        /// <summary>
        /// Builds CommercialProfile metadata. GetEnumConverter requires CommercialProfile to be an
        /// enum, so it is treated as a single value, not as an object with properties.
        /// </summary>
        private JsonTypeInfo<global::MileTo.CommercialProfile> Create_CommercialProfile(JsonSerializerOptions options)
        {
            // A converter registered on the options at runtime takes precedence over the enum
            // converter built below.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::MileTo.CommercialProfile>(options, out JsonTypeInfo<global::MileTo.CommercialProfile> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::MileTo.CommercialProfile>(options, JsonMetadataServices.GetEnumConverter<global::MileTo.CommercialProfile>(options));
            }
            // Set on both paths, so metadata from the runtime converter is also marked as coming
            // from this context.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public JsonTypeInfo<global::MileTo.ConjuntoElectricoRow> ConjuntoElectricoRow
        {
            // Same caching pattern as CommercialProfile, stored in _ConjuntoElectricoRow.
            get => _ConjuntoElectricoRow ??= (JsonTypeInfo<global::MileTo.ConjuntoElectricoRow>)Options.GetTypeInfo(typeof(global::MileTo.ConjuntoElectricoRow));
        }

        /// <summary>
        /// Builds object metadata for ConjuntoElectricoRow when no runtime custom converter is
        /// registered. Reads create instances through the parameterless constructor and fill them
        /// with the setters from ConjuntoElectricoRowPropInit. Writes can use
        /// ConjuntoElectricoRowSerializeHandler.
        /// </summary>
        private JsonTypeInfo<global::MileTo.ConjuntoElectricoRow> Create_ConjuntoElectricoRow(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::MileTo.ConjuntoElectricoRow>(options, out JsonTypeInfo<global::MileTo.ConjuntoElectricoRow> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::MileTo.ConjuntoElectricoRow>
                {
                    // Both constructor-parameter entries are null, so deserialization always goes
                    // through the parameterless constructor followed by the property setters.
                    ObjectCreator = static () => new global::MileTo.ConjuntoElectricoRow(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => ConjuntoElectricoRowPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::MileTo.ConjuntoElectricoRow).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = ConjuntoElectricoRowSerializeHandler,
                };
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                // A null NumberHandling sets no number handling for this type, so the number
                // handling in the options applies to its numeric properties.
                jsonTypeInfo.NumberHandling = null;
            }
            // Both the converter path and the object-info path return metadata marked with this
            // context as its resolver.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
