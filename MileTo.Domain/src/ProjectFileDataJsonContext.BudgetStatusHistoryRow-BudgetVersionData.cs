/*
 * Supplies System.Text.Json metadata for two domain types inside a partial JSON serializer
 * context. For BudgetStatusHistoryRow it builds a ten-entry property table and a hand-ordered
 * write routine. Each table entry pairs a JSON name with typed getter and setter delegates and a
 * reflection lookup for attributes. The write routine emits the same ten members straight to a
 * Utf8JsonWriter, so both must agree on names, types and order. For BudgetVersionData it exposes a
 * lazily cached type-info property that resolves through Options, and a factory that assembles
 * object metadata from a parameterless constructor, a property initializer and a write routine
 * held in other members of the class.
 */
#nullable disable annotations

#pragma warning disable CS0612, CS0618, CS1591, CS3016, CS8073, CS0162, CS8603, CS8604, CS8619, CS8620, CS8631, CS8765, CS9091, IL2026, IL2067, IL2070, IL2072, IL2075, IL2077, IL2090, IL2111, IL3050, IL3051, SYSLIB1220, SYSLIB1222

namespace MileTo
{
    using global::System.Collections.Generic;
    using global::System.Runtime.CompilerServices;
    using global::System.Text;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;

    public sealed partial class ProjectFileDataJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Returns one JsonPropertyInfo per public property of BudgetStatusHistoryRow, each bound
        /// to the supplied options so that their naming policy and converters apply when the
        /// library finalizes the entry. The array order is the member order of the metadata-driven
        /// path, so it should stay in step with the write order in
        /// BudgetStatusHistoryRowSerializeHandler below.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] BudgetStatusHistoryRowPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The size must equal the number of slots filled below. A slot left unfilled would
            // stay null, and an eleventh property added without raising this bound would throw
            // IndexOutOfRangeException at the assignment.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[10];
            // Each descriptor names the CLR property, its declaring type and typed accessors.
            // Converter, NumberHandling and IgnoreCondition left null mean the options decide how
            // the value is read and written. JsonPropertyName left null means the JSON name comes
            // from PropertyName after any naming policy.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                // The AttributeProviderFactory at the end of each descriptor finds the property by
                // name and exact type, public or not, so the library can read its attributes only
                // when needed. Renaming or retyping the property without updating that lookup
                // makes GetProperty return null.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.BudgetStatusHistoryRow),
                Converter = null,
                Getter = static obj => ((global::MileTo.BudgetStatusHistoryRow)obj).Id
                ,
                Setter = static (obj, value) => ((global::MileTo.BudgetStatusHistoryRow)obj).Id = value!
                ,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.BudgetStatusHistoryRow).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null)};
            // The generic argument of CreatePropertyInfo must match the descriptor's value type,
            // because the getter and setter delegates are typed to String here.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info0);
            // Declares Id non-nullable for both reading and writing. This is enforced only when
            // the options enable RespectNullableAnnotations: a null Id on write or a JSON null on
            // read then raises a JsonException, while with the default setting null passes
            // through.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;
            // The same pattern repeats for each string member: a descriptor, a CreatePropertyInfo
            // call and both nullability flags set to false.
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.BudgetStatusHistoryRow),
                Converter = null,
                Getter = static obj => ((global::MileTo.BudgetStatusHistoryRow)obj).EstadoAnterior
                ,
                Setter = static (obj, value) => ((global::MileTo.BudgetStatusHistoryRow)obj).EstadoAnterior = value!
                ,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "EstadoAnterior",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.BudgetStatusHistoryRow).GetProperty("EstadoAnterior", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null)};
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.BudgetStatusHistoryRow),
                Converter = null,
                Getter = static obj => ((global::MileTo.BudgetStatusHistoryRow)obj).EstadoNuevo
                ,
                Setter = static (obj, value) => ((global::MileTo.BudgetStatusHistoryRow)obj).EstadoNuevo = value!
                ,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "EstadoNuevo",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.BudgetStatusHistoryRow).GetProperty("EstadoNuevo", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null)};
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info2);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTime>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.BudgetStatusHistoryRow),
                Converter = null,
                Getter = static obj => ((global::MileTo.BudgetStatusHistoryRow)obj).Fecha
                ,
                Setter = static (obj, value) => ((global::MileTo.BudgetStatusHistoryRow)obj).Fecha = value!
                ,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Fecha",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.BudgetStatusHistoryRow).GetProperty("Fecha", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.DateTime), global::System.Array.Empty<global::System.Type>(), null)};
            // Fecha is a DateTime value type, so no nullability flags are set; its type alone
            // decides that a JSON null cannot be read into it and raises a JsonException.
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.DateTime>(options, info3);
            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.BudgetStatusHistoryRow),
                Converter = null,
                Getter = static obj => ((global::MileTo.BudgetStatusHistoryRow)obj).Usuario
                ,
                Setter = static (obj, value) => ((global::MileTo.BudgetStatusHistoryRow)obj).Usuario = value!
                ,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Usuario",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.BudgetStatusHistoryRow).GetProperty("Usuario", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null)};
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info4);
            properties[4].IsGetNullable = false;
            properties[4].IsSetNullable = false;
            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.BudgetStatusHistoryRow),
                Converter = null,
                Getter = static obj => ((global::MileTo.BudgetStatusHistoryRow)obj).Nota
                ,
                Setter = static (obj, value) => ((global::MileTo.BudgetStatusHistoryRow)obj).Nota = value!
                ,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Nota",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.BudgetStatusHistoryRow).GetProperty("Nota", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null)};
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info5);
            properties[5].IsGetNullable = false;
            properties[5].IsSetNullable = false;
            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.BudgetStatusHistoryRow),
                Converter = null,
                Getter = static obj => ((global::MileTo.BudgetStatusHistoryRow)obj).ApprovedBy
                ,
                Setter = static (obj, value) => ((global::MileTo.BudgetStatusHistoryRow)obj).ApprovedBy = value!
                ,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ApprovedBy",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.BudgetStatusHistoryRow).GetProperty("ApprovedBy", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null)};
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info6);
            properties[6].IsGetNullable = false;
            properties[6].IsSetNullable = false;
            // ApprovalDate is the only Nullable<DateTime> member, so unlike Fecha it reads a JSON
            // null as a null value and writes null back when unset.
            var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Nullable<global::System.DateTime>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.BudgetStatusHistoryRow),
                Converter = null,
                Getter = static obj => ((global::MileTo.BudgetStatusHistoryRow)obj).ApprovalDate
                ,
                Setter = static (obj, value) => ((global::MileTo.BudgetStatusHistoryRow)obj).ApprovalDate = value!
                ,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ApprovalDate",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.BudgetStatusHistoryRow).GetProperty("ApprovalDate", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Nullable<global::System.DateTime>), global::System.Array.Empty<global::System.Type>(), null)};
            // No nullability flags here either, since Nullable<DateTime> already admits null
            // through its type.
            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Nullable<global::System.DateTime>>(options, info7);
            var info8 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.BudgetStatusHistoryRow),
                Converter = null,
                Getter = static obj => ((global::MileTo.BudgetStatusHistoryRow)obj).DigitalSignatureHash
                ,
                Setter = static (obj, value) => ((global::MileTo.BudgetStatusHistoryRow)obj).DigitalSignatureHash = value!
                ,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "DigitalSignatureHash",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.BudgetStatusHistoryRow).GetProperty("DigitalSignatureHash", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null)};
            properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info8);
            properties[8].IsGetNullable = false;
            properties[8].IsSetNullable = false;
            var info9 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.BudgetStatusHistoryRow),
                Converter = null,
                Getter = static obj => ((global::MileTo.BudgetStatusHistoryRow)obj).TransitionHash
                ,
                Setter = static (obj, value) => ((global::MileTo.BudgetStatusHistoryRow)obj).TransitionHash = value!
                ,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "TransitionHash",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.BudgetStatusHistoryRow).GetProperty("TransitionHash", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null)};
            // Index 9 is the last slot of the ten-element array, so every position from 0 to 9 is
            // now assigned.
            properties[9] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info9);
            properties[9].IsGetNullable = false;
            properties[9].IsSetNullable = false;
            // Callers receive a fully populated array whose order matches the descriptors above,
            // Id first and TransitionHash last.
            return properties;
        }

        /// <summary>
        /// Writes one BudgetStatusHistoryRow directly to the writer instead of walking the property
        /// table. The library uses such a routine only when the active options are compatible with
        /// the context's own settings; otherwise it falls back to the metadata above. Names come
        /// from the PropName_ members of the class, and if they differ from the table's JSON names
        /// the two paths emit different JSON.
        /// </summary>
        private void BudgetStatusHistoryRowSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::MileTo.BudgetStatusHistoryRow? value)
        {
            // A null row becomes the JSON literal null rather than an empty object, so reading it
            // back yields null.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            // Members follow the property table's order. The output is always one object with all
            // ten names present, even when values are null.
            writer.WriteStartObject();
            // This routine does not consult the nullability flags from the table, so a null Id is
            // written as "Id":null even when the options would reject it on the metadata path.
            writer.WriteString(PropName_Id, value.Id);
            writer.WriteString(PropName_EstadoAnterior, value.EstadoAnterior);
            writer.WriteString(PropName_EstadoNuevo, value.EstadoNuevo);
            // The DateTime overload writes an ISO 8601 round-trip string: a trailing Z for a UTC
            // Kind, an offset for a Local Kind and neither for an Unspecified Kind.
            writer.WriteString(PropName_Fecha, value.Fecha);
            writer.WriteString(PropName_Usuario, value.Usuario);
            // For a row whose Nota is null, the output contains "Nota":null, because WriteString
            // writes the null literal for a null string value.
            writer.WriteString(PropName_Nota, value.Nota);
            writer.WriteString(PropName_ApprovedBy, value.ApprovedBy);
            // Nullable<DateTime> has no WriteString overload, so the name is written first and the
            // value is handed to the serializer with the NullableDateTime metadata. That metadata
            // writes either null or the same ISO 8601 form used for Fecha.
            writer.WritePropertyName(PropName_ApprovalDate);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.ApprovalDate, NullableDateTime);
            // The hash strings are written as stored, with only the escaping the writer applies;
            // nothing here computes or checks them.
            writer.WriteString(PropName_DigitalSignatureHash, value.DigitalSignatureHash);
            writer.WriteString(PropName_TransitionHash, value.TransitionHash);
            // Closes the object opened by WriteStartObject. Without it the writer is left inside
            // an unfinished object and the surrounding JSON is unbalanced.
            writer.WriteEndObject();
        }

        /// <summary>
        /// Public entry point for BudgetVersionData metadata. The first read resolves it and stores
        /// it in _BudgetVersionData, and later reads return the stored instance without another
        /// lookup.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MileTo.BudgetVersionData> BudgetVersionData
        {
            // Options.GetTypeInfo returns the non-generic JsonTypeInfo, so the result is cast to
            // the generic form. Two threads reading at the same time may each resolve it, and the
            // later assignment replaces the earlier one.
            get => this._BudgetVersionData ?? (this._BudgetVersionData = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MileTo.BudgetVersionData>)Options.GetTypeInfo(typeof(global::MileTo.BudgetVersionData)));
        }

        /// <summary>
        /// Builds the JsonTypeInfo for BudgetVersionData from the given options. On every path the
        /// result ends with this context recorded as its originating resolver.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MileTo.BudgetVersionData> Create_BudgetVersionData(global::System.Text.Json.JsonSerializerOptions options)
        {
            // If TryGetTypeInfoForRuntimeCustomConverter supplies a type info, that info is kept
            // as is and the object description below is skipped. Only the resolver assignment
            // after the block still applies to it.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::MileTo.BudgetVersionData>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MileTo.BudgetVersionData> jsonTypeInfo))
            {
                // Describes how to create and fill a BudgetVersionData: an empty instance from the
                // parameterless constructor, no constructor parameters to bind, property metadata
                // from BudgetVersionDataPropInit and the direct write routine
                // BudgetVersionDataSerializeHandler.
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::MileTo.BudgetVersionData>
                {
                    // Deserialization therefore creates the instance first and then assigns each
                    // property read from JSON. The property initializer lambda ignores its own
                    // argument and calls BudgetVersionDataPropInit with the options captured from
                    // this method. The constructor attribute lookup returns null if no
                    // parameterless instance constructor exists.
                    ObjectCreator = static () => new global::MileTo.BudgetVersionData(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => BudgetVersionDataPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::MileTo.BudgetVersionData).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = BudgetVersionDataSerializeHandler
                };

                // CreateObjectInfo combines the descriptor with the options into the final type
                // info that the caller caches.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::MileTo.BudgetVersionData>(options, objectInfo);
                // Null means no type-level number handling override, so the NumberHandling setting
                // in the options governs numeric members of BudgetVersionData.
                jsonTypeInfo.NumberHandling = null;
            }

            // Set on both branches, so type info obtained from the runtime converter helper also
            // names this context as the resolver that produced it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
#pragma warning restore CS0612, CS0618, CS1591, CS3016, CS8073, CS0162, CS8603, CS8604, CS8619, CS8620, CS8631, CS8765, CS9091, IL2026, IL2067, IL2070, IL2072, IL2075, IL2077, IL2090, IL2111, IL3050, IL3051, SYSLIB1220, SYSLIB1222
