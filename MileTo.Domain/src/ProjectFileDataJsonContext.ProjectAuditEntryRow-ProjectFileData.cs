/*
 * Supplies System.Text.Json metadata for ProjectAuditEntryRow and ProjectFileData, so the
 * serializer reads, writes and creates them through fixed delegates and needs reflection only when
 * attribute information is requested. ProjectAuditEntryRowPropInit builds the per-property
 * contract used for reading and metadata, while ProjectAuditEntryRowSerializeHandler writes an
 * entry directly, in the same member order, using the PropName_ names. The ProjectFileData
 * property caches its type info after asking Options, which resolves back through this context;
 * Create_ProjectFileData builds that object metadata and stamps this context as its resolver. All
 * warnings are disabled for the rest of the file.
 */
#pragma warning disable

namespace MileTo
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Converters;
    using System.Text.Json.Serialization.Metadata;
    public sealed partial class ProjectFileDataJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Returns metadata for the thirteen ProjectAuditEntryRow properties: twelve strings and
        /// OccurredAt as a DateTime. The array order matches the member order written by
        /// ProjectAuditEntryRowSerializeHandler, so adding, removing or renaming a property on
        /// ProjectAuditEntryRow means changing both methods together. Each getter and setter casts
        /// the untyped obj to ProjectAuditEntryRow, so passing any other type throws
        /// InvalidCastException.
        /// </summary>
        private static JsonPropertyInfo[] ProjectAuditEntryRowPropInit(JsonSerializerOptions options)
        {
            // In every entry, a null Converter leaves converter choice to options for that
            // property type, a null IgnoreCondition and NumberHandling defer to options, and a
            // null JsonPropertyName means PropertyName is the JSON name before any naming policy
            // in options is applied. AttributeProviderFactory finds the property by name and exact
            // type only when attribute data is asked for. The value! in each setter is a nullable
            // annotation only and adds no runtime null check.
            JsonPropertyInfo[] properties =
            [
                JsonMetadataServices.CreatePropertyInfo<string>(options, new JsonPropertyInfoValues<string>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(ProjectAuditEntryRow),
                    Converter = null,
                    Getter = static obj => ((ProjectAuditEntryRow)obj).Id,
                    Setter = static (obj, value) => ((ProjectAuditEntryRow)obj).Id = value!,
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "Id",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(ProjectAuditEntryRow).GetProperty("Id", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(string), Type.EmptyTypes, null)
                }),
                JsonMetadataServices.CreatePropertyInfo<DateTime>(options, new JsonPropertyInfoValues<DateTime>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(ProjectAuditEntryRow),
                    Converter = null,
                    Getter = static obj => ((ProjectAuditEntryRow)obj).OccurredAt,
                    Setter = static (obj, value) => ((ProjectAuditEntryRow)obj).OccurredAt = value,
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "OccurredAt",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(ProjectAuditEntryRow).GetProperty("OccurredAt", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(DateTime), Type.EmptyTypes, null)
                }),
                JsonMetadataServices.CreatePropertyInfo<string>(options, new JsonPropertyInfoValues<string>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(ProjectAuditEntryRow),
                    Converter = null,
                    Getter = static obj => ((ProjectAuditEntryRow)obj).UserId,
                    Setter = static (obj, value) => ((ProjectAuditEntryRow)obj).UserId = value!,
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "UserId",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(ProjectAuditEntryRow).GetProperty("UserId", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(string), Type.EmptyTypes, null)
                }),
                JsonMetadataServices.CreatePropertyInfo<string>(options, new JsonPropertyInfoValues<string>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(ProjectAuditEntryRow),
                    Converter = null,
                    Getter = static obj => ((ProjectAuditEntryRow)obj).UserDisplayName,
                    Setter = static (obj, value) => ((ProjectAuditEntryRow)obj).UserDisplayName = value!,
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "UserDisplayName",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(ProjectAuditEntryRow).GetProperty("UserDisplayName", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(string), Type.EmptyTypes, null)
                }),
                JsonMetadataServices.CreatePropertyInfo<string>(options, new JsonPropertyInfoValues<string>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(ProjectAuditEntryRow),
                    Converter = null,
                    Getter = static obj => ((ProjectAuditEntryRow)obj).UserEmail,
                    Setter = static (obj, value) => ((ProjectAuditEntryRow)obj).UserEmail = value!,
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "UserEmail",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(ProjectAuditEntryRow).GetProperty("UserEmail", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(string), Type.EmptyTypes, null)
                }),
                JsonMetadataServices.CreatePropertyInfo<string>(options, new JsonPropertyInfoValues<string>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(ProjectAuditEntryRow),
                    Converter = null,
                    Getter = static obj => ((ProjectAuditEntryRow)obj).MachineName,
                    Setter = static (obj, value) => ((ProjectAuditEntryRow)obj).MachineName = value!,
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "MachineName",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(ProjectAuditEntryRow).GetProperty("MachineName", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(string), Type.EmptyTypes, null)
                }),
                JsonMetadataServices.CreatePropertyInfo<string>(options, new JsonPropertyInfoValues<string>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(ProjectAuditEntryRow),
                    Converter = null,
                    Getter = static obj => ((ProjectAuditEntryRow)obj).Action,
                    Setter = static (obj, value) => ((ProjectAuditEntryRow)obj).Action = value!,
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "Action",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(ProjectAuditEntryRow).GetProperty("Action", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(string), Type.EmptyTypes, null)
                }),
                JsonMetadataServices.CreatePropertyInfo<string>(options, new JsonPropertyInfoValues<string>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(ProjectAuditEntryRow),
                    Converter = null,
                    Getter = static obj => ((ProjectAuditEntryRow)obj).Entity,
                    Setter = static (obj, value) => ((ProjectAuditEntryRow)obj).Entity = value!,
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "Entity",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(ProjectAuditEntryRow).GetProperty("Entity", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(string), Type.EmptyTypes, null)
                }),
                JsonMetadataServices.CreatePropertyInfo<string>(options, new JsonPropertyInfoValues<string>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(ProjectAuditEntryRow),
                    Converter = null,
                    Getter = static obj => ((ProjectAuditEntryRow)obj).EntityId,
                    Setter = static (obj, value) => ((ProjectAuditEntryRow)obj).EntityId = value!,
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "EntityId",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(ProjectAuditEntryRow).GetProperty("EntityId", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(string), Type.EmptyTypes, null)
                }),
                JsonMetadataServices.CreatePropertyInfo<string>(options, new JsonPropertyInfoValues<string>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(ProjectAuditEntryRow),
                    Converter = null,
                    Getter = static obj => ((ProjectAuditEntryRow)obj).Field,
                    Setter = static (obj, value) => ((ProjectAuditEntryRow)obj).Field = value!,
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "Field",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(ProjectAuditEntryRow).GetProperty("Field", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(string), Type.EmptyTypes, null)
                }),
                JsonMetadataServices.CreatePropertyInfo<string>(options, new JsonPropertyInfoValues<string>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(ProjectAuditEntryRow),
                    Converter = null,
                    Getter = static obj => ((ProjectAuditEntryRow)obj).OldValue,
                    Setter = static (obj, value) => ((ProjectAuditEntryRow)obj).OldValue = value!,
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "OldValue",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(ProjectAuditEntryRow).GetProperty("OldValue", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(string), Type.EmptyTypes, null)
                }),
                JsonMetadataServices.CreatePropertyInfo<string>(options, new JsonPropertyInfoValues<string>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(ProjectAuditEntryRow),
                    Converter = null,
                    Getter = static obj => ((ProjectAuditEntryRow)obj).NewValue,
                    Setter = static (obj, value) => ((ProjectAuditEntryRow)obj).NewValue = value!,
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "NewValue",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(ProjectAuditEntryRow).GetProperty("NewValue", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(string), Type.EmptyTypes, null)
                }),
                JsonMetadataServices.CreatePropertyInfo<string>(options, new JsonPropertyInfoValues<string>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(ProjectAuditEntryRow),
                    Converter = null,
                    Getter = static obj => ((ProjectAuditEntryRow)obj).Detail,
                    Setter = static (obj, value) => ((ProjectAuditEntryRow)obj).Detail = value!,
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "Detail",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(ProjectAuditEntryRow).GetProperty("Detail", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(string), Type.EmptyTypes, null)
                })
            ];

            // Only the string properties are adjusted; OccurredAt is a non-nullable DateTime value
            // type, so it has no null state to declare.
            foreach (JsonPropertyInfo property in properties)
            {
                if (property.PropertyType == typeof(string))
                {
                    // Marks the property as never returning or accepting null. With
                    // RespectNullableAnnotations enabled in options, the serializer throws when a
                    // getter yields null or when JSON null is read into one of these properties;
                    // with it disabled, these flags are not enforced.
                    property.IsGetNullable = false;
                    property.IsSetNullable = false;
                }
            }

            return properties;
        }

        /// <summary>
        /// Writes one entry as a single JSON object with the thirteen members in declaration order,
        /// taking names from the PropName_ fields instead of the metadata built by
        /// ProjectAuditEntryRowPropInit, so the nullability flags set there are not checked on this
        /// path. A null string property is written as the JSON literal null; for example, a null
        /// UserEmail produces "UserEmail": null rather than an omitted member.
        /// </summary>
        private void ProjectAuditEntryRowSerializeHandler(Utf8JsonWriter writer, ProjectAuditEntryRow? value)
        {
            // A null row becomes the JSON literal null and no object is opened, so the start and
            // end calls below stay paired.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            // Every member write must fall between this call and WriteEndObject; writing a member
            // outside the object makes the writer throw InvalidOperationException.
            writer.WriteStartObject();
            writer.WriteString(PropName_Id, value.Id);
            // The DateTime is written as an ISO 8601 string whose suffix follows its Kind: Utc
            // values end in Z, Local values carry the local offset, and Unspecified values have no
            // suffix, so the Kind set on OccurredAt affects how the stored text reads back.
            writer.WriteString(PropName_OccurredAt, value.OccurredAt);
            writer.WriteString(PropName_UserId, value.UserId);
            writer.WriteString(PropName_UserDisplayName, value.UserDisplayName);
            writer.WriteString(PropName_UserEmail, value.UserEmail);
            writer.WriteString(PropName_MachineName, value.MachineName);
            writer.WriteString(PropName_Action, value.Action);
            writer.WriteString(PropName_Entity, value.Entity);
            writer.WriteString(PropName_EntityId, value.EntityId);
            writer.WriteString(PropName_Field, value.Field);
            writer.WriteString(PropName_OldValue, value.OldValue);
            writer.WriteString(PropName_NewValue, value.NewValue);
            writer.WriteString(PropName_Detail, value.Detail);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<ProjectFileData> ProjectFileData
        {
            // The first read asks Options.GetTypeInfo, which resolves through this context and
            // reaches Create_ProjectFileData, then caches the result in _ProjectFileData so later
            // reads skip the lookup. The cast to the generic JsonTypeInfo only succeeds when the
            // resolver returns metadata for ProjectFileData itself.
            get => _ProjectFileData ??= (JsonTypeInfo<ProjectFileData>)Options.GetTypeInfo(typeof(ProjectFileData));
        }

        /// <summary>
        /// Builds the contract for ProjectFileData from the given options; it is reached through
        /// resolution rather than called directly by the property above.
        /// </summary>
        private JsonTypeInfo<ProjectFileData> Create_ProjectFileData(JsonSerializerOptions options)
        {
            // When this call succeeds it supplies jsonTypeInfo itself, and the object metadata
            // below is never built, so ProjectFileDataPropInit and ProjectFileDataSerializeHandler
            // do not apply to that path.
            if (!TryGetTypeInfoForRuntimeCustomConverter<ProjectFileData>(options, out JsonTypeInfo<ProjectFileData> jsonTypeInfo))
            {
                // ObjectCreator needs the parameterless constructor, so deserialization creates an
                // empty ProjectFileData and then sets properties one by one. The property
                // initializer lambda ignores its argument and captures options, so property
                // metadata is built later, with the same options as this call. The constructor
                // attribute lookup runs only when requested, and SerializeHandler binds an
                // instance method of this context.
                JsonObjectInfoValues<ProjectFileData> objectInfo = new()
                {
                    ObjectCreator = static () => new ProjectFileData(),
                    PropertyMetadataInitializer = _ => ProjectFileDataPropInit(options),
                    ConstructorAttributeProviderFactory = static () => typeof(ProjectFileData).GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null),
                    SerializeHandler = ProjectFileDataSerializeHandler
                };

                // CreateObjectInfo combines options with the values above into the final contract;
                // property metadata is still built lazily through the initializer.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<ProjectFileData>(options, objectInfo);
                // A null NumberHandling means this type sets no rule of its own and the number
                // handling in options applies.
                jsonTypeInfo.NumberHandling = null;
            }

            // Set on both branches, including the one that skipped the object metadata, so every
            // returned contract names this context as its originating resolver.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
