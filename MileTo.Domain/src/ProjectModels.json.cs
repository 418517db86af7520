/*
 * Supplies System.Text.Json metadata and direct writers for several project-file types, so that
 * they can be serialized without reflection-based discovery. A circuit row is written by a handler
 * that emits its properties in a fixed order and passes its two nested lists to their own list
 * handlers. For ClosingPolicySelection, two enums and CommercialPartidaRule, a public property
 * caches the type info and fills the cache on first read through Options.GetTypeInfo. Each
 * matching Create_ method builds that info, unless a runtime custom converter takes over, and
 * always marks this context as the originating resolver. The ClosingPolicySelection writer reuses
 * the cached enum and nullable-date infos for the members that need a converter.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

#nullable disable
namespace MileTo
{
    public sealed partial class ProjectFileDataJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Writes one CircuitoSCRow as a flat JSON object with a fixed property order; that order
        /// is the layout of the saved file. The property names come from the PropName_ members, so
        /// a rename there changes the JSON key even though the C# property keeps its name. Every
        /// value is taken as the getter returns it at write time. This handler does no calculation,
        /// so totals such as LargoTotal or TotalCajas are written exactly as the row computed or
        /// stored them.
        /// </summary>
        private void CircuitoSCRowSerializeHandler(Utf8JsonWriter writer, CircuitoSCRow value)
        {
            // A null row becomes a JSON null in place of an object, so a null entry in a list
            // keeps its position in the array instead of being dropped.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            // From here until WriteEndObject, each WriteString, WriteNumber and WriteBoolean call
            // writes a key and its value in one step, so every call adds exactly one property.
            writer.WriteStartObject();
            // Utf8JsonWriter writes a null string as JSON null, so the text members of the row
            // need no null checks here.
            writer.WriteString(PropName_Id, value.Id);
            writer.WriteNumber(PropName_Numero, value.Numero);
            writer.WriteString(PropName_Tipo, value.Tipo);
            writer.WriteString(PropName_Estado, value.Estado);
            writer.WriteString(PropName_Descripcion, value.Descripcion);
            writer.WriteString(PropName_Ubicacion, value.Ubicacion);
            writer.WriteNumber(PropName_DistanciaTablero, value.DistanciaTablero);
            writer.WriteNumber(PropName_LargoCircuito, value.LargoCircuito);
            writer.WriteNumber(PropName_MetrosBandeja, value.MetrosBandeja);
            writer.WriteNumber(PropName_MetrosTuberia, value.MetrosTuberia);
            writer.WriteNumber(PropName_MetrosTuberia2, value.MetrosTuberia2);
            // The nested list is written in two steps: the key first, then the value emitted by
            // the list handler. The key must come before the handler call, because the handler
            // writes only a value and never a property name.
            writer.WritePropertyName(PropName_PisosTramos);
            ListCircuitoPisoTramoSerializeHandler(writer, value.PisosTramos);
            // TienePisos follows the PisosTramos list. Both the flag and the list are serialized
            // as they stand, so the file holds whatever pair of values the row reports.
            writer.WriteBoolean(PropName_TienePisos, value.TienePisos);
            writer.WriteNumber(PropName_MetrosBandejaEfectivo, value.MetrosBandejaEfectivo);
            writer.WriteNumber(PropName_MetrosTuberiaEfectivo, value.MetrosTuberiaEfectivo);
            writer.WriteString(PropName_TipoRecorrido, value.TipoRecorrido);
            writer.WriteString(PropName_TipoTuberia, value.TipoTuberia);
            writer.WriteString(PropName_SeccionTuberia, value.SeccionTuberia);
            writer.WriteString(PropName_TipoTuberia2, value.TipoTuberia2);
            writer.WriteString(PropName_SeccionTuberia2, value.SeccionTuberia2);
            writer.WriteString(PropName_TipoBandeja, value.TipoBandeja);
            writer.WriteNumber(PropName_AnchoBandeja, value.AnchoBandeja);
            writer.WriteString(PropName_ConductorDerivacion, value.ConductorDerivacion);
            writer.WriteString(PropName_SeccionDerivacion, value.SeccionDerivacion);
            writer.WriteString(PropName_ConductorDistribucion, value.ConductorDistribucion);
            writer.WriteString(PropName_SeccionDistribucion, value.SeccionDistribucion);
            writer.WriteNumber(PropName_NumConductores, value.NumConductores);
            writer.WriteString(PropName_Sistema, value.Sistema);
            writer.WriteString(PropName_FaseRst, value.FaseRst);
            writer.WriteNumber(PropName_PotenciaW, value.PotenciaW);
            writer.WriteNumber(PropName_MermaPct, value.MermaPct);
            // Artefactos follows the same key-then-handler pattern as PisosTramos. The array is
            // delegated to the list handler for artefact rows.
            writer.WritePropertyName(PropName_Artefactos);
            ListArtefactoSCRowSerializeHandler(writer, value.Artefactos);
            writer.WriteNumber(PropName_SensoresMovimiento, value.SensoresMovimiento);
            writer.WriteNumber(PropName_Senaleticas, value.Senaleticas);
            writer.WriteNumber(PropName_CintaLedMts, value.CintaLedMts);
            writer.WriteNumber(PropName_MontajesAlumbrado, value.MontajesAlumbrado);
            writer.WriteNumber(PropName_Cajas58, value.Cajas58);
            writer.WriteNumber(PropName_Cajas100x100, value.Cajas100x100);
            writer.WriteNumber(PropName_Cajas100x65, value.Cajas100x65);
            // Boolean flags are written as JSON true and false literals and never as 0 or 1.
            writer.WriteBoolean(PropName_EsPorBandeja, value.EsPorBandeja);
            writer.WriteBoolean(PropName_EsActivo, value.EsActivo);
            writer.WriteBoolean(PropName_EsReservaEquipada, value.EsReservaEquipada);
            writer.WriteNumber(PropName_FactorMerma, value.FactorMerma);
            writer.WriteNumber(PropName_MetrosAltura, value.MetrosAltura);
            writer.WriteNumber(PropName_LargoTuberia, value.LargoTuberia);
            writer.WriteNumber(PropName_LargoTuberia2, value.LargoTuberia2);
            writer.WriteNumber(PropName_LargoTuberiaTotal, value.LargoTuberiaTotal);
            writer.WriteNumber(PropName_LargoDerivacion, value.LargoDerivacion);
            writer.WriteNumber(PropName_LargoDistribucion, value.LargoDistribucion);
            writer.WriteNumber(PropName_LargoBandeja, value.LargoBandeja);
            writer.WriteNumber(PropName_LargoTotal, value.LargoTotal);
            writer.WriteNumber(PropName_TotalCajas, value.TotalCajas);
            writer.WriteBoolean(PropName_TieneElementosConPunto, value.TieneElementosConPunto);
            writer.WriteNumber(PropName_TotalElementosConPunto, value.TotalElementosConPunto);
            writer.WriteNumber(PropName_TotalCajasEfectivas, value.TotalCajasEfectivas);
            writer.WriteNumber(PropName_CajasSalidaBandeja, value.CajasSalidaBandeja);
            // Closes the object opened by WriteStartObject. With the writer's default validation,
            // a missing or extra end call makes Utf8JsonWriter throw instead of writing malformed
            // JSON.
            writer.WriteEndObject();
        }

        /// <summary>
        /// Type info for ClosingPolicySelection, resolved on first access and then served from the
        /// _ClosingPolicySelection field on every later read.
        /// </summary>
        public JsonTypeInfo<ClosingPolicySelection> ClosingPolicySelection
        {
            get
            {
                // The ??= fills the cache only while it is null. GetTypeInfo returns the
                // non-generic JsonTypeInfo, so the cast succeeds only when the resolver hands back
                // info built for this exact type.
                return this._ClosingPolicySelection ??= (JsonTypeInfo<ClosingPolicySelection>)Options.GetTypeInfo(typeof(ClosingPolicySelection));
            }
        }

        /// <summary>
        /// Builds the metadata for ClosingPolicySelection. When the options carry a runtime custom
        /// converter for the type, the info from that converter is used as is. Otherwise object
        /// metadata is assembled from a parameterless constructor, ten property descriptors and the
        /// direct write handler below.
        /// </summary>
        private JsonTypeInfo<ClosingPolicySelection> Create_ClosingPolicySelection(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<ClosingPolicySelection>(options, out JsonTypeInfo<ClosingPolicySelection> jsonTypeInfo))
            {
                // Deserialization creates an empty instance through ObjectCreator and then assigns
                // each property through its setter. This works because no parameterized
                // constructor or constructor parameter metadata is supplied. The property list is
                // built lazily through PropertyMetadataInitializer, only when the library first
                // needs it.
                JsonObjectInfoValues<ClosingPolicySelection> objectInfo = new JsonObjectInfoValues<ClosingPolicySelection>
                {
                    ObjectCreator = static () => new ClosingPolicySelection(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => ClosingPolicySelectionPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(ClosingPolicySelection).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, [], modifiers: null),
                    SerializeHandler = ClosingPolicySelectionSerializeHandler
                };

                // NumberHandling set to null here means the type adds no override of its own, so
                // the number handling configured on the options applies.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<ClosingPolicySelection>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            // Set on both paths, the custom-converter path and the built path, so the info always
            // reports this context as its source.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Returns exactly ten property descriptors, in the same order as
        /// ClosingPolicySelectionSerializeHandler writes them. Adding a property means enlarging
        /// the array, filling the new slot, and extending the handler in step with it. A slot left
        /// unfilled would remain null in the returned array. Each descriptor reads and writes
        /// through a static lambda that casts the boxed object. Because JsonPropertyName is null,
        /// the C# name together with the options' naming policy decides the JSON key.
        /// </summary>
        private static JsonPropertyInfo[] ClosingPolicySelectionPropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[10];

            // Policy has no converter of its own (Converter = null), so the converter for
            // ClosingPolicyType is taken from the options, which is the enum info below.
            JsonPropertyInfoValues<ClosingPolicyType> info0 = new JsonPropertyInfoValues<ClosingPolicyType>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ClosingPolicySelection),
                Converter = null,
                Getter = static obj => ((ClosingPolicySelection)obj).Policy,
                Setter = static (obj, value) => ((ClosingPolicySelection)obj).Policy = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Policy",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ClosingPolicySelection).GetProperty("Policy", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(ClosingPolicyType), types: [], modifiers: null)
            };
            // Slot 0 matches the first property written by the handler, which is Policy.
            properties[0] = JsonMetadataServices.CreatePropertyInfo<ClosingPolicyType>(options, info0);

            // The monetary and percentage members in slots 1 to 7 and in slot 9 are decimals. They
            // are read and written as JSON numbers under the number handling inherited from the
            // options.
            JsonPropertyInfoValues<decimal> info1 = new JsonPropertyInfoValues<decimal>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ClosingPolicySelection),
                Converter = null,
                Getter = static obj => ((ClosingPolicySelection)obj).TargetPriceClp,
                Setter = static (obj, value) => ((ClosingPolicySelection)obj).TargetPriceClp = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "TargetPriceClp",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ClosingPolicySelection).GetProperty("TargetPriceClp", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(decimal), types: [], modifiers: null)
            };
            // Slot 1 holds TargetPriceClp. Its descriptor has the same shape as the decimal
            // entries that follow, differing only in the property it reads and writes.
            properties[1] = JsonMetadataServices.CreatePropertyInfo<decimal>(options, info1);

            JsonPropertyInfoValues<decimal> info2 = new JsonPropertyInfoValues<decimal>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ClosingPolicySelection),
                Converter = null,
                Getter = static obj => ((ClosingPolicySelection)obj).LumpSumMinRiskPct,
                Setter = static (obj, value) => ((ClosingPolicySelection)obj).LumpSumMinRiskPct = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "LumpSumMinRiskPct",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ClosingPolicySelection).GetProperty("LumpSumMinRiskPct", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(decimal), types: [], modifiers: null)
            };
            // Slot 2 holds LumpSumMinRiskPct.
            properties[2] = JsonMetadataServices.CreatePropertyInfo<decimal>(options, info2);

            JsonPropertyInfoValues<decimal> info3 = new JsonPropertyInfoValues<decimal>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ClosingPolicySelection),
                Converter = null,
                Getter = static obj => ((ClosingPolicySelection)obj).FeeClp,
                Setter = static (obj, value) => ((ClosingPolicySelection)obj).FeeClp = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "FeeClp",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ClosingPolicySelection).GetProperty("FeeClp", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(decimal), types: [], modifiers: null)
            };
            // Slot 3 holds FeeClp, and slot 4 below holds FeePct. Both are kept as separate
            // fields, and nothing here links their values.
            properties[3] = JsonMetadataServices.CreatePropertyInfo<decimal>(options, info3);

            JsonPropertyInfoValues<decimal> info4 = new JsonPropertyInfoValues<decimal>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ClosingPolicySelection),
                Converter = null,
                Getter = static obj => ((ClosingPolicySelection)obj).FeePct,
                Setter = static (obj, value) => ((ClosingPolicySelection)obj).FeePct = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "FeePct",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ClosingPolicySelection).GetProperty("FeePct", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(decimal), types: [], modifiers: null)
            };
            properties[4] = JsonMetadataServices.CreatePropertyInfo<decimal>(options, info4);

            JsonPropertyInfoValues<decimal> info5 = new JsonPropertyInfoValues<decimal>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ClosingPolicySelection),
                Converter = null,
                Getter = static obj => ((ClosingPolicySelection)obj).TargetCostClp,
                Setter = static (obj, value) => ((ClosingPolicySelection)obj).TargetCostClp = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "TargetCostClp",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ClosingPolicySelection).GetProperty("TargetCostClp", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(decimal), types: [], modifiers: null)
            };
            // Slot 5 holds TargetCostClp. Slots 6 and 7 hold GainsharePct and GainshareCapClp.
            properties[5] = JsonMetadataServices.CreatePropertyInfo<decimal>(options, info5);

            JsonPropertyInfoValues<decimal> info6 = new JsonPropertyInfoValues<decimal>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ClosingPolicySelection),
                Converter = null,
                Getter = static obj => ((ClosingPolicySelection)obj).GainsharePct,
                Setter = static (obj, value) => ((ClosingPolicySelection)obj).GainsharePct = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "GainsharePct",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ClosingPolicySelection).GetProperty("GainsharePct", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(decimal), types: [], modifiers: null)
            };
            properties[6] = JsonMetadataServices.CreatePropertyInfo<decimal>(options, info6);

            JsonPropertyInfoValues<decimal> info7 = new JsonPropertyInfoValues<decimal>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ClosingPolicySelection),
                Converter = null,
                Getter = static obj => ((ClosingPolicySelection)obj).GainshareCapClp,
                Setter = static (obj, value) => ((ClosingPolicySelection)obj).GainshareCapClp = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "GainshareCapClp",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ClosingPolicySelection).GetProperty("GainshareCapClp", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(decimal), types: [], modifiers: null)
            };
            properties[7] = JsonMetadataServices.CreatePropertyInfo<decimal>(options, info7);

            // ParamsStampedAt is a nullable DateTime. A JSON null reads back as null and a missing
            // key leaves the value from the constructor, while a present value goes through the
            // options' DateTime handling.
            JsonPropertyInfoValues<DateTime?> info8 = new JsonPropertyInfoValues<DateTime?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ClosingPolicySelection),
                Converter = null,
                Getter = static obj => ((ClosingPolicySelection)obj).ParamsStampedAt,
                Setter = static (obj, value) => ((ClosingPolicySelection)obj).ParamsStampedAt = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ParamsStampedAt",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ClosingPolicySelection).GetProperty("ParamsStampedAt", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(DateTime?), types: [], modifiers: null)
            };
            // Slot 8 holds ParamsStampedAt, which the handler serializes through the
            // NullableDateTime info.
            properties[8] = JsonMetadataServices.CreatePropertyInfo<DateTime?>(options, info8);

            JsonPropertyInfoValues<decimal> info9 = new JsonPropertyInfoValues<decimal>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ClosingPolicySelection),
                Converter = null,
                Getter = static obj => ((ClosingPolicySelection)obj).ParamsStampedCostoEjecucionClp,
                Setter = static (obj, value) => ((ClosingPolicySelection)obj).ParamsStampedCostoEjecucionClp = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ParamsStampedCostoEjecucionClp",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ClosingPolicySelection).GetProperty("ParamsStampedCostoEjecucionClp", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(decimal), types: [], modifiers: null)
            };
            // Slot 9 holds ParamsStampedCostoEjecucionClp, the last property the handler writes.
            properties[9] = JsonMetadataServices.CreatePropertyInfo<decimal>(options, info9);

            // All ten slots have been filled at this point.
            return properties;
        }

        /// <summary>
        /// A direct writer used in place of walking the property descriptors. Its key order matches
        /// ClosingPolicySelectionPropInit, slot 0 through slot 9.
        /// </summary>
        private void ClosingPolicySelectionSerializeHandler(Utf8JsonWriter writer, ClosingPolicySelection value)
        {
            if (value is null)
            {
                // A null selection is written as JSON null, like a null circuit row.
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WritePropertyName(PropName_Policy);
            // The enum goes through JsonSerializer with the cached ClosingPolicyType info, so the
            // value is formatted by the enum converter the options select, not by a hard-coded
            // WriteNumber.
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Policy, this.ClosingPolicyType);
            // Each decimal is written directly as a JSON number, keeping its decimal precision.
            writer.WriteNumber(PropName_TargetPriceClp, value.TargetPriceClp);
            writer.WriteNumber(PropName_LumpSumMinRiskPct, value.LumpSumMinRiskPct);
            writer.WriteNumber(PropName_FeeClp, value.FeeClp);
            writer.WriteNumber(PropName_FeePct, value.FeePct);
            writer.WriteNumber(PropName_TargetCostClp, value.TargetCostClp);
            writer.WriteNumber(PropName_GainsharePct, value.GainsharePct);
            writer.WriteNumber(PropName_GainshareCapClp, value.GainshareCapClp);
            writer.WritePropertyName(PropName_ParamsStampedAt);
            // The nullable date goes through the NullableDateTime info, which writes JSON null
            // when there is no value and the options' date format when there is one.
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.ParamsStampedAt, NullableDateTime);
            writer.WriteNumber(PropName_ParamsStampedCostoEjecucionClp, value.ParamsStampedCostoEjecucionClp);
            // Closes the object opened by WriteStartObject at the top of this handler.
            writer.WriteEndObject();
        }

        /// <summary>
        /// Cached type info for the ClosingPolicyType enum. The ClosingPolicySelection writer above
        /// also reads it when it writes Policy.
        /// </summary>
        public JsonTypeInfo<ClosingPolicyType> ClosingPolicyType
        {
            get
            {
                // Same lazy pattern as ClosingPolicySelection: resolved through Options on first
                // read and served from _ClosingPolicyType after that.
                return this._ClosingPolicyType ??= (JsonTypeInfo<ClosingPolicyType>)Options.GetTypeInfo(typeof(ClosingPolicyType));
            }
        }

        /// <summary>
        /// Enums are value infos, not object infos. The whole value goes through a single
        /// converter, so there are no property descriptors or write handler to build.
        /// </summary>
        private JsonTypeInfo<ClosingPolicyType> Create_ClosingPolicyType(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<ClosingPolicyType>(options, out JsonTypeInfo<ClosingPolicyType> jsonTypeInfo))
            {
                // GetEnumConverter returns the library's built-in enum converter. Whether the
                // value appears as a number or a name therefore depends on the options passed in.
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<ClosingPolicyType>(options, JsonMetadataServices.GetEnumConverter<ClosingPolicyType>(options));
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Cached type info for the CommercialCostingModel enum, filled on first access in the same
        /// way as ClosingPolicyType.
        /// </summary>
        public JsonTypeInfo<CommercialCostingModel> CommercialCostingModel
        {
            get
            {
                return this._CommercialCostingModel ??= (JsonTypeInfo<CommercialCostingModel>)Options.GetTypeInfo(typeof(CommercialCostingModel));
            }
        }

        /// <summary>
        /// Same build steps as Create_ClosingPolicyType: a runtime custom converter wins if
        /// present, otherwise the built-in enum converter is used.
        /// </summary>
        private JsonTypeInfo<CommercialCostingModel> Create_CommercialCostingModel(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<CommercialCostingModel>(options, out JsonTypeInfo<CommercialCostingModel> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<CommercialCostingModel>(options, JsonMetadataServices.GetEnumConverter<CommercialCostingModel>(options));
            }

            // Applied whichever branch produced the info, so the resolver link is never left
            // unset.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Cached type info for CommercialPartidaRule, resolved once through Options and kept in
        /// _CommercialPartidaRule.
        /// </summary>
        public JsonTypeInfo<CommercialPartidaRule> CommercialPartidaRule
        {
            get
            {
                return this._CommercialPartidaRule ??= (JsonTypeInfo<CommercialPartidaRule>)Options.GetTypeInfo(typeof(CommercialPartidaRule));
            }
        }

        /// <summary>
        /// Builds object metadata for CommercialPartidaRule the same way as for
        /// ClosingPolicySelection. Its property list comes from CommercialPartidaRulePropInit and
        /// its fast-path writer from CommercialPartidaRuleSerializeHandler.
        /// </summary>
        private JsonTypeInfo<CommercialPartidaRule> Create_CommercialPartidaRule(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<CommercialPartidaRule>(options, out JsonTypeInfo<CommercialPartidaRule> jsonTypeInfo))
            {
                // As with ClosingPolicySelection, reading a rule creates an empty instance with
                // the parameterless constructor and then sets its properties one by one.
                JsonObjectInfoValues<CommercialPartidaRule> objectInfo = new JsonObjectInfoValues<CommercialPartidaRule>
                {
                    ObjectCreator = static () => new CommercialPartidaRule(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => CommercialPartidaRulePropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(CommercialPartidaRule).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, [], modifiers: null),
                    SerializeHandler = CommercialPartidaRuleSerializeHandler
                };

                // NumberHandling set to null on the next line leaves number handling to the
                // options for this type as well.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<CommercialPartidaRule>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            // Set on both the custom-converter path and the built path, so the returned info
            // always points back to this context.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
