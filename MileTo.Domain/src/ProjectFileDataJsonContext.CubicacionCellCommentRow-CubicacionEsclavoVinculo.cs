/*
 * Builds System.Text.Json serialization metadata for two model types, CubicacionCellCommentRow and
 * CubicacionEsclavoVinculo, inside a partial JsonSerializerContext that also acts as the type-info
 * resolver. For each type, a Create_ method first lets a runtime converter from the options take
 * over. Otherwise it assembles object info from three parts: a parameterless-constructor factory,
 * a property initializer that describes each serialized member with direct getter and setter
 * delegates, and a serialize handler that writes the same members straight to a Utf8JsonWriter.
 * Property order in the initializer and in the handler is the same, so both paths produce matching
 * JSON shapes. The public CubicacionEsclavoVinculo property resolves its type info once through
 * Options and caches it.
 */
using System;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace MileTo
{
    public sealed partial class ProjectFileDataJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Returns the metadata the serializer uses for CubicacionCellCommentRow, either
        /// converter-backed or object-based, and always stamps this context as its origin.
        /// </summary>
        private JsonTypeInfo<CubicacionCellCommentRow> Create_CubicacionCellCommentRow(JsonSerializerOptions options)
        {
            // When the options hold a converter that handles CubicacionCellCommentRow, this yields
            // type info built around that converter and the whole object description below is
            // skipped. Only the OriginatingResolver assignment still runs.
            if (!TryGetTypeInfoForRuntimeCustomConverter<CubicacionCellCommentRow>(options, out JsonTypeInfo<CubicacionCellCommentRow>? jsonTypeInfo))
            {
                // Deserialization creates an empty instance through the public parameterless
                // constructor and then fills it through the property setters, so no
                // constructor-parameter metadata is needed. The property initializer ignores its
                // context argument and captures the options passed to this method instead.
                JsonObjectInfoValues<CubicacionCellCommentRow> objectInfo = new()
                {
                    ObjectCreator =  static () => new CubicacionCellCommentRow(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => CubicacionCellCommentRowPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory =  static () => typeof(CubicacionCellCommentRow).GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, [], null),
                    SerializeHandler = CubicacionCellCommentRowSerializeHandler,
                };

                // CreateObjectInfo combines the options with the object description into typed
                // metadata; the property array is built from CubicacionCellCommentRowPropInit.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                // Null here sets no number-handling override at type level, leaving the options'
                // setting, or a per-property one, to decide how numbers are read and written.
                jsonTypeInfo.NumberHandling = null;
            }

            // Recording this context as the originating resolver ties the returned metadata to it
            // on both the converter path and the object path.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Describes all twelve serialized properties of CubicacionCellCommentRow. The array size
        /// must equal the number of infoN blocks filled below, or an entry stays null. The slot
        /// order is the order in which metadata-driven serialization writes the properties.
        /// </summary>
        private static JsonPropertyInfo[] CubicacionCellCommentRowPropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[12];
            // Each entry names the CLR property, gives typed getter and setter delegates that cast
            // the boxed object, and leaves converter, ignore condition and number handling at
            // defaults so the options apply. A null JsonPropertyName means the JSON name comes
            // from PropertyName after any naming policy. The value! on the setter only silences
            // the compiler's nullability check; it does not block a null at run time.
            JsonPropertyInfoValues<string> info0 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CubicacionCellCommentRow),
                Converter = null,
                Getter =  static obj => ((CubicacionCellCommentRow)obj).Id,
                Setter =  static (obj, value) => ((CubicacionCellCommentRow)obj).Id = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory =  static () => typeof(CubicacionCellCommentRow).GetProperty("Id", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(string), [], null)
            };

            // CreatePropertyInfo turns the description into a live property entry bound to the
            // same options instance.
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
            // Marking both get and set as not nullable records Id as a non-nullable string.
            // Whether a null is then rejected depends on the options' nullable-annotation setting.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            JsonPropertyInfoValues<string> info1 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CubicacionCellCommentRow),
                Converter = null,
                Getter =  static obj => ((CubicacionCellCommentRow)obj).ItemId,
                Setter =  static (obj, value) => ((CubicacionCellCommentRow)obj).ItemId = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "ItemId",
                JsonPropertyName = null,
                AttributeProviderFactory =  static () => typeof(CubicacionCellCommentRow).GetProperty("ItemId", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(string), [], null)
            };

            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            // VisualRow is an int, so it needs no setter null-forgiveness and no nullability
            // flags.
            JsonPropertyInfoValues<int> info2 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CubicacionCellCommentRow),
                Converter = null,
                Getter =  static obj => ((CubicacionCellCommentRow)obj).VisualRow,
                Setter =  static (obj, value) => ((CubicacionCellCommentRow)obj).VisualRow = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "VisualRow",
                JsonPropertyName = null,
                AttributeProviderFactory =  static () => typeof(CubicacionCellCommentRow).GetProperty("VisualRow", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(int), [], null)
            };

            // Value-typed entries such as this one skip the IsGetNullable and IsSetNullable lines
            // that follow the string entries.
            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);

            // CubicacionRowId and ColumnKey follow the same non-nullable string pattern as Id and
            // ItemId.
            JsonPropertyInfoValues<string> info3 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CubicacionCellCommentRow),
                Converter = null,
                Getter =  static obj => ((CubicacionCellCommentRow)obj).CubicacionRowId,
                Setter =  static (obj, value) => ((CubicacionCellCommentRow)obj).CubicacionRowId = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "CubicacionRowId",
                JsonPropertyName = null,
                AttributeProviderFactory =  static () => typeof(CubicacionCellCommentRow).GetProperty("CubicacionRowId", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(string), [], null)
            };

            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);
            properties[3].IsGetNullable = false;
            properties[3].IsSetNullable = false;

            JsonPropertyInfoValues<string> info4 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CubicacionCellCommentRow),
                Converter = null,
                Getter =  static obj => ((CubicacionCellCommentRow)obj).ColumnKey,
                Setter =  static (obj, value) => ((CubicacionCellCommentRow)obj).ColumnKey = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "ColumnKey",
                JsonPropertyName = null,
                AttributeProviderFactory =  static () => typeof(CubicacionCellCommentRow).GetProperty("ColumnKey", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(string), [], null)
            };

            properties[4] = JsonMetadataServices.CreatePropertyInfo(options, info4);
            properties[4].IsGetNullable = false;
            properties[4].IsSetNullable = false;

            JsonPropertyInfoValues<string> info5 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CubicacionCellCommentRow),
                Converter = null,
                Getter =  static obj => ((CubicacionCellCommentRow)obj).Comment,
                Setter =  static (obj, value) => ((CubicacionCellCommentRow)obj).Comment = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Comment",
                JsonPropertyName = null,
                AttributeProviderFactory =  static () => typeof(CubicacionCellCommentRow).GetProperty("Comment", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(string), [], null)
            };

            properties[5] = JsonMetadataServices.CreatePropertyInfo(options, info5);
            properties[5].IsGetNullable = false;
            properties[5].IsSetNullable = false;

            JsonPropertyInfoValues<string> info6 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CubicacionCellCommentRow),
                Converter = null,
                Getter =  static obj => ((CubicacionCellCommentRow)obj).Author,
                Setter =  static (obj, value) => ((CubicacionCellCommentRow)obj).Author = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Author",
                JsonPropertyName = null,
                AttributeProviderFactory =  static () => typeof(CubicacionCellCommentRow).GetProperty("Author", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(string), [], null)
            };

            properties[6] = JsonMetadataServices.CreatePropertyInfo(options, info6);
            properties[6].IsGetNullable = false;
            properties[6].IsSetNullable = false;

            // CreatedAt and UpdatedAt are plain DateTime values, so a JSON null cannot be stored
            // in them.
            JsonPropertyInfoValues<DateTime> info7 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CubicacionCellCommentRow),
                Converter = null,
                Getter =  static obj => ((CubicacionCellCommentRow)obj).CreatedAt,
                Setter =  static (obj, value) => ((CubicacionCellCommentRow)obj).CreatedAt = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "CreatedAt",
                JsonPropertyName = null,
                AttributeProviderFactory =  static () => typeof(CubicacionCellCommentRow).GetProperty("CreatedAt", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(DateTime), [], null)
            };

            properties[7] = JsonMetadataServices.CreatePropertyInfo(options, info7);

            JsonPropertyInfoValues<DateTime> info8 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CubicacionCellCommentRow),
                Converter = null,
                Getter =  static obj => ((CubicacionCellCommentRow)obj).UpdatedAt,
                Setter =  static (obj, value) => ((CubicacionCellCommentRow)obj).UpdatedAt = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "UpdatedAt",
                JsonPropertyName = null,
                AttributeProviderFactory =  static () => typeof(CubicacionCellCommentRow).GetProperty("UpdatedAt", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(DateTime), [], null)
            };

            properties[8] = JsonMetadataServices.CreatePropertyInfo(options, info8);

            // IsResolved is a bool that is read and written as a JSON true or false.
            JsonPropertyInfoValues<bool> info9 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CubicacionCellCommentRow),
                Converter = null,
                Getter =  static obj => ((CubicacionCellCommentRow)obj).IsResolved,
                Setter =  static (obj, value) => ((CubicacionCellCommentRow)obj).IsResolved = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "IsResolved",
                JsonPropertyName = null,
                AttributeProviderFactory =  static () => typeof(CubicacionCellCommentRow).GetProperty("IsResolved", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(bool), [], null)
            };

            properties[9] = JsonMetadataServices.CreatePropertyInfo(options, info9);

            // ResolvedAt is a nullable DateTime. Absent a value it reads and writes as JSON null,
            // and no nullability flags are set for it.
            JsonPropertyInfoValues<DateTime?> info10 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CubicacionCellCommentRow),
                Converter = null,
                Getter =  static obj => ((CubicacionCellCommentRow)obj).ResolvedAt,
                Setter =  static (obj, value) => ((CubicacionCellCommentRow)obj).ResolvedAt = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "ResolvedAt",
                JsonPropertyName = null,
                AttributeProviderFactory =  static () => typeof(CubicacionCellCommentRow).GetProperty("ResolvedAt", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(DateTime?), [], null)
            };

            properties[10] = JsonMetadataServices.CreatePropertyInfo(options, info10);

            // ResolvedBy is declared as a non-nullable string like the other text fields, even
            // though it sits beside the nullable ResolvedAt.
            JsonPropertyInfoValues<string> info11 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CubicacionCellCommentRow),
                Converter = null,
                Getter =  static obj => ((CubicacionCellCommentRow)obj).ResolvedBy,
                Setter =  static (obj, value) => ((CubicacionCellCommentRow)obj).ResolvedBy = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "ResolvedBy",
                JsonPropertyName = null,
                AttributeProviderFactory =  static () => typeof(CubicacionCellCommentRow).GetProperty("ResolvedBy", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(string), [], null)
            };

            properties[11] = JsonMetadataServices.CreatePropertyInfo(options, info11);
            // These flags give ResolvedBy the same non-nullable treatment as Id, so the options'
            // nullable-annotation setting governs whether null is accepted.
            properties[11].IsGetNullable = false;
            properties[11].IsSetNullable = false;

            // The completed array holds entries 0 through 11, one per property described above.
            return properties;
        }

        /// <summary>
        /// Writes a CubicacionCellCommentRow directly without going through the property metadata.
        /// The property names come from the PropName_ values, and the order matches the initializer
        /// above.
        /// </summary>
        private void CubicacionCellCommentRowSerializeHandler(Utf8JsonWriter writer, CubicacionCellCommentRow? value)
        {
            // A null row becomes the JSON literal null instead of an object.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // For a string argument, Utf8JsonWriter.WriteString writes JSON null when the value is
            // null, so the non-nullable declarations are not enforced on this write path.
            writer.WriteString(PropName_Id, value.Id);
            writer.WriteString(PropName_ItemId, value.ItemId);
            // VisualRow is written as a JSON number, for example 7 becomes "VisualRow":7.
            writer.WriteNumber(PropName_VisualRow, value.VisualRow);
            writer.WriteString(PropName_CubicacionRowId, value.CubicacionRowId);
            writer.WriteString(PropName_ColumnKey, value.ColumnKey);
            writer.WriteString(PropName_Comment, value.Comment);
            writer.WriteString(PropName_Author, value.Author);
            // WriteString with a DateTime emits an ISO 8601 text value rather than a number, and
            // UpdatedAt on the next line does the same.
            writer.WriteString(PropName_CreatedAt, value.CreatedAt);
            writer.WriteString(PropName_UpdatedAt, value.UpdatedAt);
            writer.WriteBoolean(PropName_IsResolved, value.IsResolved);
            // ResolvedAt cannot go through WriteString because it may be null. The name is written
            // first, and then the value is handed to JsonSerializer with NullableDateTime, which
            // emits either a date string or null.
            writer.WritePropertyName(PropName_ResolvedAt);
            JsonSerializer.Serialize(writer, value.ResolvedAt, NullableDateTime);
            // WriteEndObject after this line closes the object opened by WriteStartObject; the two
            // calls must stay paired or the writer is left mid-object.
            writer.WriteString(PropName_ResolvedBy, value.ResolvedBy);
            writer.WriteEndObject();
        }

        /// <summary>
        /// On first access, Options.GetTypeInfo resolves the metadata, ending in
        /// Create_CubicacionEsclavoVinculo, and the result is stored in _CubicacionEsclavoVinculo.
        /// Later reads return the cached instance, and the cast holds because the requested type is
        /// CubicacionEsclavoVinculo itself.
        /// </summary>
        public JsonTypeInfo<CubicacionEsclavoVinculo> CubicacionEsclavoVinculo => _CubicacionEsclavoVinculo ??= (JsonTypeInfo<CubicacionEsclavoVinculo>)Options.GetTypeInfo(typeof(CubicacionEsclavoVinculo));

        /// <summary>
        /// Builds CubicacionEsclavoVinculo metadata in the same way as the comment-row type, with
        /// its own property initializer and serialize handler.
        /// </summary>
        private JsonTypeInfo<CubicacionEsclavoVinculo> Create_CubicacionEsclavoVinculo(JsonSerializerOptions options)
        {
            // A converter for CubicacionEsclavoVinculo found in the options takes precedence, and
            // then the object description below is not built.
            if (!TryGetTypeInfoForRuntimeCustomConverter<CubicacionEsclavoVinculo>(options, out JsonTypeInfo<CubicacionEsclavoVinculo>? jsonTypeInfo))
            {
                // Instances come from the parameterless constructor with properties assigned
                // afterwards. CubicacionEsclavoVinculoPropInit supplies the property list using
                // the captured options.
                JsonObjectInfoValues<CubicacionEsclavoVinculo> objectInfo = new()
                {
                    ObjectCreator =  static () => new CubicacionEsclavoVinculo(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => CubicacionEsclavoVinculoPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory =  static () => typeof(CubicacionEsclavoVinculo).GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, [], null),
                    SerializeHandler = CubicacionEsclavoVinculoSerializeHandler,
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                // A null type-level number handling leaves number formatting to the options and to
                // any per-property settings.
                jsonTypeInfo.NumberHandling = null;
            }

            // As with the comment-row type, the context marks itself as the source of this
            // metadata whichever path produced it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
