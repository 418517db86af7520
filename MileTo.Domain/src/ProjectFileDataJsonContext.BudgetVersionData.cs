/*
 * Describes the 27 public properties of BudgetVersionData to System.Text.Json so that
 * ProjectFileDataJsonContext can read and write them through fixed accessors, not reflection over
 * members. BudgetVersionDataPropInit builds one JsonPropertyInfo per property from a
 * JsonPropertyInfoValues record holding a static getter, a static setter and the property's CLR
 * name. It then marks every entry as non-nullable on both get and set. The returned array fixes
 * which members the serializer sees for BudgetVersionData and the order it writes them in. The
 * class attributes make ProjectFileData the root serializable type and turn off indentation, so
 * written JSON is compact.
 */
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
#nullable enable
#pragma warning disable CS0162, CS0219, CS8601, CS8602, CS8603, CS8604, CS8619, CS8620, CS8631, CS8765, CS9264
namespace MileTo
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(WriteIndented = false)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::MileTo.ProjectFileData))]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.15.3008")]
    public sealed partial class ProjectFileDataJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Builds the property metadata for BudgetVersionData against the given options. Every
        /// entry goes through JsonMetadataServices.CreatePropertyInfo with that same options
        /// instance, so naming policy, ignore rules and number handling come from it wherever an
        /// entry leaves them null. The method keeps no state and allocates a new array and new
        /// entries on each call. Adding, renaming or retyping a property of BudgetVersionData needs
        /// a matching edit here: a new block, a larger array and the next free index.
        /// </summary>
        private static JsonPropertyInfo[] BudgetVersionDataPropInit(JsonSerializerOptions options)
        {
            // The length is fixed at 27 and must equal the number of blocks below, because indices
            // 0 through 26 are each filled exactly once. With 26, the store into properties[26]
            // throws IndexOutOfRangeException. With 28, the last slot is returned as null.
            var properties = new JsonPropertyInfo[27];
            // Proyecto is a single ProjectInfoRow and not a collection. The type argument of
            // JsonPropertyInfoValues fixes the property type, so the serializer resolves a
            // ProjectInfoRow converter from the options and writes the value as a nested JSON
            // object.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::MileTo.ProjectInfoRow>
            {
                // These flags describe a public, non-virtual instance property. Converter,
                // IgnoreCondition and NumberHandling are all null, so conversion, skipping of
                // values and number handling fall back to the options passed in. JsonPropertyName
                // is null, so the JSON key comes from PropertyName through the options' naming
                // policy: with no policy the key is Proyecto, with JsonNamingPolicy.CamelCase it
                // is proyecto. HasJsonInclude and IsExtensionData are false, so neither
                // JsonInclude nor extension-data handling applies.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.BudgetVersionData),
                Converter = null,
                Getter = static obj => ((global::MileTo.BudgetVersionData)obj).Proyecto,
                Setter = static (obj, value) => ((global::MileTo.BudgetVersionData)obj).Proyecto = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Proyecto",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.BudgetVersionData).GetProperty("Proyecto", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::MileTo.ProjectInfoRow), global::System.Array.Empty<global::System.Type>(), null),
            };
            // CreatePropertyInfo joins info0 with the options into the working JsonPropertyInfo.
            // Slot 0 makes Proyecto the first entry, and entries with no Order value set are
            // written in array order, so Proyecto is the first key in the output.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            // IsGetNullable false marks what the getter returns as non-nullable. When the options
            // enable RespectNullableAnnotations, serializing a BudgetVersionData whose Proyecto is
            // null throws a JsonException instead of writing null. With that option off the flag
            // is not enforced, and null is written unless an ignore condition in the options skips
            // it.
            properties[0].IsGetNullable = false;
            // IsSetNullable false is the reading side of the same rule: under
            // RespectNullableAnnotations, a JSON null for Proyecto throws instead of being
            // assigned. A missing Proyecto key is not a null value, so the setter is never called
            // and the property keeps whatever value the new object already had.
            properties[0].IsSetNullable = false;
            // Itemizado is a List<ItemizadoRow>, written as a JSON array whose elements each use
            // ItemizadoRow's own metadata. An empty list writes as [] and reads back as an empty
            // list. With the default replace handling, reading builds a new list and passes it to
            // the setter instead of filling the existing one.
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::MileTo.ItemizadoRow>>
            {
                // Getter and Setter are static lambdas that capture nothing, so no closure is
                // allocated per use. Each one casts the untyped object to BudgetVersionData before
                // it touches Itemizado. The serializer calls them with the instance being read or
                // written, so the cast succeeds; any other object type would throw
                // InvalidCastException.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.BudgetVersionData),
                Converter = null,
                Getter = static obj => ((global::MileTo.BudgetVersionData)obj).Itemizado,
                Setter = static (obj, value) => ((global::MileTo.BudgetVersionData)obj).Itemizado = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Itemizado",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.BudgetVersionData).GetProperty("Itemizado", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.List<global::MileTo.ItemizadoRow>), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 1 places Itemizado second in written output. Moving a block to another index
            // changes key order when writing but not reading, because incoming keys are matched by
            // name. Whether that match ignores case depends on PropertyNameCaseInsensitive in the
            // options.
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;
            // Materiales is declared as the concrete List<MaterialRow>, so the collection the
            // deserializer builds and hands to the setter is exactly that type.
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::MileTo.MaterialRow>>
            {
                // The AttributeProviderFactory at the end of this initializer looks up the
                // Materiales PropertyInfo by reflection only when something asks the property for
                // its attributes. The lookup matches the name, instance members of either
                // visibility, the return type List<MaterialRow> and an empty index-parameter list.
                // If the property is renamed or retyped without updating that call, GetProperty
                // returns null.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.BudgetVersionData),
                Converter = null,
                Getter = static obj => ((global::MileTo.BudgetVersionData)obj).Materiales,
                Setter = static (obj, value) => ((global::MileTo.BudgetVersionData)obj).Materiales = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Materiales",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.BudgetVersionData).GetProperty("Materiales", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.List<global::MileTo.MaterialRow>), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Index 2 puts Materiales third. The index and the JsonPropertyInfoValues type
            // argument must agree with the getter's property, or the wrong value ends up under a
            // key.
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;
            // Cubicacion is a list of CubicacionRow. The lists at indices 6, 7, 8 and 15 and the
            // single object at 16 share the Cubicacion prefix but are separate properties with
            // their own types, so each has its own block, getter and key.
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::MileTo.CubicacionRow>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.BudgetVersionData),
                Converter = null,
                Getter = static obj => ((global::MileTo.BudgetVersionData)obj).Cubicacion,
                Setter = static (obj, value) => ((global::MileTo.BudgetVersionData)obj).Cubicacion = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Cubicacion",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.BudgetVersionData).GetProperty("Cubicacion", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.List<global::MileTo.CubicacionRow>), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Index 3. Keys that appear in the JSON but match none of these 27 names are skipped
            // on read by default, unless the options set UnmappedMemberHandling to Disallow, in
            // which case they throw.
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);
            properties[3].IsGetNullable = false;
            properties[3].IsSetNullable = false;
            // Plantillas is a List<TemplateRow>. A JSON array of objects fills it row by row
            // through TemplateRow's metadata, so a change to the members of TemplateRow changes
            // what this array holds without any edit here.
            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::MileTo.TemplateRow>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.BudgetVersionData),
                Converter = null,
                Getter = static obj => ((global::MileTo.BudgetVersionData)obj).Plantillas,
                Setter = static (obj, value) => ((global::MileTo.BudgetVersionData)obj).Plantillas = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Plantillas",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.BudgetVersionData).GetProperty("Plantillas", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.List<global::MileTo.TemplateRow>), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Index 4 puts Plantillas fifth in the written key order.
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);
            properties[4].IsGetNullable = false;
            properties[4].IsSetNullable = false;
            // ConjuntosElectricos is a List<ConjuntoElectricoRow>. Under
            // JsonNamingPolicy.CamelCase its key becomes conjuntosElectricos; with no policy it
            // stays ConjuntosElectricos.
            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::MileTo.ConjuntoElectricoRow>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.BudgetVersionData),
                Converter = null,
                Getter = static obj => ((global::MileTo.BudgetVersionData)obj).ConjuntosElectricos,
                Setter = static (obj, value) => ((global::MileTo.BudgetVersionData)obj).ConjuntosElectricos = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ConjuntosElectricos",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.BudgetVersionData).GetProperty("ConjuntosElectricos", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.List<global::MileTo.ConjuntoElectricoRow>), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info5);
            properties[5].IsGetNullable = false;
            properties[5].IsSetNullable = false;
            // CubicacionRecursos holds CubicacionRecursoRow items. If the list itself is null when
            // writing, the key is still written with a null value, unless the options ignore nulls
            // or RespectNullableAnnotations makes the non-nullable getter throw.
            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::MileTo.CubicacionRecursoRow>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.BudgetVersionData),
                Converter = null,
                Getter = static obj => ((global::MileTo.BudgetVersionData)obj).CubicacionRecursos,
                Setter = static (obj, value) => ((global::MileTo.BudgetVersionData)obj).CubicacionRecursos = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CubicacionRecursos",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.BudgetVersionData).GetProperty("CubicacionRecursos", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.List<global::MileTo.CubicacionRecursoRow>), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Index 6 is the first of the three adjacent Cubicacion lists at 6, 7 and 8.
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info6);
            properties[6].IsGetNullable = false;
            properties[6].IsSetNullable = false;
            // CubicacionZonaCantidades holds CubicacionZonaCantidadRow items. A null element
            // inside the JSON array is stored as a null list entry, because the nullability flags
            // on this entry cover only the list and not its elements.
            var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::MileTo.CubicacionZonaCantidadRow>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.BudgetVersionData),
                Converter = null,
                Getter = static obj => ((global::MileTo.BudgetVersionData)obj).CubicacionZonaCantidades,
                Setter = static (obj, value) => ((global::MileTo.BudgetVersionData)obj).CubicacionZonaCantidades = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CubicacionZonaCantidades",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.BudgetVersionData).GetProperty("CubicacionZonaCantidades", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.List<global::MileTo.CubicacionZonaCantidadRow>), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info7);
            properties[7].IsGetNullable = false;
            properties[7].IsSetNullable = false;
            // CubicacionValorizaciones is a List<CubicacionValorizacionRow>. It is read and
            // written independently of the other Cubicacion lists; nothing in this metadata links
            // their rows to each other.
            var info8 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::MileTo.CubicacionValorizacionRow>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.BudgetVersionData),
                Converter = null,
                Getter = static obj => ((global::MileTo.BudgetVersionData)obj).CubicacionValorizaciones,
                Setter = static (obj, value) => ((global::MileTo.BudgetVersionData)obj).CubicacionValorizaciones = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CubicacionValorizaciones",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.BudgetVersionData).GetProperty("CubicacionValorizaciones", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.List<global::MileTo.CubicacionValorizacionRow>), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info8);
            properties[8].IsGetNullable = false;
            properties[8].IsSetNullable = false;
            // PartidaApuVinculos is a List<PartidaApuVinculoRow>. Like every other entry, its
            // Converter is left null, so any custom converter for this list or its rows has to
            // come from the options or from the row type itself.
            var info9 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::MileTo.PartidaApuVinculoRow>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.BudgetVersionData),
                Converter = null,
                Getter = static obj => ((global::MileTo.BudgetVersionData)obj).PartidaApuVinculos,
                Setter = static (obj, value) => ((global::MileTo.BudgetVersionData)obj).PartidaApuVinculos = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "PartidaApuVinculos",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.BudgetVersionData).GetProperty("PartidaApuVinculos", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.List<global::MileTo.PartidaApuVinculoRow>), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[9] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info9);
            properties[9].IsGetNullable = false;
            properties[9].IsSetNullable = false;
            // QtyHeadersByItem is the only dictionary among the properties: each key becomes a
            // JSON property name and each value a JSON array of strings. For example, a key "A"
            // with value ["x", "y"] writes as {"A":["x","y"]}. An empty dictionary writes as {}.
            var info10 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.Dictionary<string, string[]>>
            {
                // The options' DictionaryKeyPolicy, when set, rewrites the keys of this dictionary
                // only when writing. Keys are read back exactly as they appear in the JSON, so a
                // policy that changes case does not round-trip to the original keys.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.BudgetVersionData),
                Converter = null,
                Getter = static obj => ((global::MileTo.BudgetVersionData)obj).QtyHeadersByItem,
                Setter = static (obj, value) => ((global::MileTo.BudgetVersionData)obj).QtyHeadersByItem = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "QtyHeadersByItem",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.BudgetVersionData).GetProperty("QtyHeadersByItem", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.Dictionary<string, string[]>), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[10] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info10);
            // The non-nullable rule here covers the dictionary object only. Null string arrays
            // stored as values, or null strings inside them, are written as JSON null.
            properties[10].IsGetNullable = false;
            properties[10].IsSetNullable = false;
            // Zonas is a List<ZonaProyecto>, written as an array of objects built from
            // ZonaProyecto's own metadata.
            var info11 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::MileTo.ZonaProyecto>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.BudgetVersionData),
                Converter = null,
                Getter = static obj => ((global::MileTo.BudgetVersionData)obj).Zonas,
                Setter = static (obj, value) => ((global::MileTo.BudgetVersionData)obj).Zonas = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Zonas",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.BudgetVersionData).GetProperty("Zonas", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.List<global::MileTo.ZonaProyecto>), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Index 11 puts Zonas directly after the dictionary in written order.
            properties[11] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info11);
            properties[11].IsGetNullable = false;
            properties[11].IsSetNullable = false;
            // Mediciones is a List<MeasurementLineRow>. The JSON key follows the property name
            // Mediciones, not the element type name.
            var info12 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::MileTo.MeasurementLineRow>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.BudgetVersionData),
                Converter = null,
                Getter = static obj => ((global::MileTo.BudgetVersionData)obj).Mediciones,
                Setter = static (obj, value) => ((global::MileTo.BudgetVersionData)obj).Mediciones = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Mediciones",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.BudgetVersionData).GetProperty("Mediciones", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.List<global::MileTo.MeasurementLineRow>), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[12] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info12);
            properties[12].IsGetNullable = false;
            properties[12].IsSetNullable = false;
            // Apus is a List<ApuRow>. With JsonNamingPolicy.CamelCase the key becomes apus.
            var info13 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::MileTo.ApuRow>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.BudgetVersionData),
                Converter = null,
                Getter = static obj => ((global::MileTo.BudgetVersionData)obj).Apus,
                Setter = static (obj, value) => ((global::MileTo.BudgetVersionData)obj).Apus = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Apus",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.BudgetVersionData).GetProperty("Apus", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.List<global::MileTo.ApuRow>), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[13] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info13);
            properties[13].IsGetNullable = false;
            properties[13].IsSetNullable = false;
            // OrdenesCambio is a List<ChangeOrderRow>. The key comes from the property name, so it
            // stays OrdenesCambio when the options set no naming policy.
            var info14 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::MileTo.ChangeOrderRow>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.BudgetVersionData),
                Converter = null,
                Getter = static obj => ((global::MileTo.BudgetVersionData)obj).OrdenesCambio,
                Setter = static (obj, value) => ((global::MileTo.BudgetVersionData)obj).OrdenesCambio = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "OrdenesCambio",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.BudgetVersionData).GetProperty("OrdenesCambio", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.List<global::MileTo.ChangeOrderRow>), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[14] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info14);
            properties[14].IsGetNullable = false;
            properties[14].IsSetNullable = false;
            // CubicacionSC holds CuadroCargaSCRow items. The property name and the element type
            // name differ, and only the property name reaches the JSON. Under
            // JsonNamingPolicy.CamelCase the key becomes cubicacionSC, because the leading capital
            // is lowered and the trailing SC is kept.
            var info15 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::MileTo.CuadroCargaSCRow>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.BudgetVersionData),
                Converter = null,
                Getter = static obj => ((global::MileTo.BudgetVersionData)obj).CubicacionSC,
                Setter = static (obj, value) => ((global::MileTo.BudgetVersionData)obj).CubicacionSC = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CubicacionSC",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.BudgetVersionData).GetProperty("CubicacionSC", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.List<global::MileTo.CuadroCargaSCRow>), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[15] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info15);
            properties[15].IsGetNullable = false;
            properties[15].IsSetNullable = false;
            // CubicacionScConfig is a single object whose type shares the property's name. It
            // writes as one nested JSON object, not an array, and its reflection lookup passes
            // typeof(CubicacionScConfig) as the return type to match.
            var info16 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::MileTo.CubicacionScConfig>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.BudgetVersionData),
                Converter = null,
                Getter = static obj => ((global::MileTo.BudgetVersionData)obj).CubicacionScConfig,
                Setter = static (obj, value) => ((global::MileTo.BudgetVersionData)obj).CubicacionScConfig = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CubicacionScConfig",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.BudgetVersionData).GetProperty("CubicacionScConfig", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::MileTo.CubicacionScConfig), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Index 16 follows the CubicacionSC list at 15, so in written output the list appears
            // before its single config object.
            properties[16] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info16);
            properties[16].IsGetNullable = false;
            properties[16].IsSetNullable = false;
            // Solicitudes is a List<SolicitudItemRow>, read and written like the other row lists
            // through the element type's own metadata.
            var info17 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::MileTo.SolicitudItemRow>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.BudgetVersionData),
                Converter = null,
                Getter = static obj => ((global::MileTo.BudgetVersionData)obj).Solicitudes,
                Setter = static (obj, value) => ((global::MileTo.BudgetVersionData)obj).Solicitudes = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Solicitudes",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.BudgetVersionData).GetProperty("Solicitudes", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.List<global::MileTo.SolicitudItemRow>), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[17] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info17);
            properties[17].IsGetNullable = false;
            properties[17].IsSetNullable = false;
            // MoDirecta is a List<MoDirectaRow>. The next block, MoIndirecta, has a different
            // element type, so the two lists are read and written independently.
            var info18 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::MileTo.MoDirectaRow>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.BudgetVersionData),
                Converter = null,
                Getter = static obj => ((global::MileTo.BudgetVersionData)obj).MoDirecta,
                Setter = static (obj, value) => ((global::MileTo.BudgetVersionData)obj).MoDirecta = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MoDirecta",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.BudgetVersionData).GetProperty("MoDirecta", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.List<global::MileTo.MoDirectaRow>), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[18] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info18);
            properties[18].IsGetNullable = false;
            properties[18].IsSetNullable = false;
            // MoIndirecta is a List<MoIndirectaRow>. Its key is MoIndirecta, or moIndirecta under
            // a camel-case policy.
            var info19 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::MileTo.MoIndirectaRow>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.BudgetVersionData),
                Converter = null,
                Getter = static obj => ((global::MileTo.BudgetVersionData)obj).MoIndirecta,
                Setter = static (obj, value) => ((global::MileTo.BudgetVersionData)obj).MoIndirecta = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MoIndirecta",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.BudgetVersionData).GetProperty("MoIndirecta", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.List<global::MileTo.MoIndirectaRow>), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[19] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info19);
            properties[19].IsGetNullable = false;
            properties[19].IsSetNullable = false;
            // GastosOperacionales is a List<GastoOperacionalRow>. Leaving NumberHandling null here
            // has no effect on the list itself, since it is not a number; numeric members of each
            // row follow that row type's metadata and the options.
            var info20 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::MileTo.GastoOperacionalRow>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.BudgetVersionData),
                Converter = null,
                Getter = static obj => ((global::MileTo.BudgetVersionData)obj).GastosOperacionales,
                Setter = static (obj, value) => ((global::MileTo.BudgetVersionData)obj).GastosOperacionales = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "GastosOperacionales",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.BudgetVersionData).GetProperty("GastosOperacionales", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.List<global::MileTo.GastoOperacionalRow>), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[20] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info20);
            properties[20].IsGetNullable = false;
            properties[20].IsSetNullable = false;
            // MoProjectionTasks is a List<MoProjectionTaskRow>, written as an array in the list's
            // current order and read back in the same order.
            var info21 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::MileTo.MoProjectionTaskRow>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.BudgetVersionData),
                Converter = null,
                Getter = static obj => ((global::MileTo.BudgetVersionData)obj).MoProjectionTasks,
                Setter = static (obj, value) => ((global::MileTo.BudgetVersionData)obj).MoProjectionTasks = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MoProjectionTasks",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.BudgetVersionData).GetProperty("MoProjectionTasks", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.List<global::MileTo.MoProjectionTaskRow>), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[21] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info21);
            properties[21].IsGetNullable = false;
            properties[21].IsSetNullable = false;
            // NegotiatedDiscounts is a List<NegotiatedDiscountRow>. It sits at index 22, between
            // MoProjectionTasks and StaffingPlan in written order.
            var info22 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::MileTo.NegotiatedDiscountRow>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.BudgetVersionData),
                Converter = null,
                Getter = static obj => ((global::MileTo.BudgetVersionData)obj).NegotiatedDiscounts,
                Setter = static (obj, value) => ((global::MileTo.BudgetVersionData)obj).NegotiatedDiscounts = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "NegotiatedDiscounts",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.BudgetVersionData).GetProperty("NegotiatedDiscounts", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.List<global::MileTo.NegotiatedDiscountRow>), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[22] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info22);
            properties[22].IsGetNullable = false;
            properties[22].IsSetNullable = false;
            // StaffingPlan is a List<StaffingRoleRow>. The key is StaffingPlan, taken from the
            // property and not from the element type.
            var info23 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::MileTo.StaffingRoleRow>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.BudgetVersionData),
                Converter = null,
                Getter = static obj => ((global::MileTo.BudgetVersionData)obj).StaffingPlan,
                Setter = static (obj, value) => ((global::MileTo.BudgetVersionData)obj).StaffingPlan = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "StaffingPlan",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.BudgetVersionData).GetProperty("StaffingPlan", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.List<global::MileTo.StaffingRoleRow>), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[23] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info23);
            properties[23].IsGetNullable = false;
            properties[23].IsSetNullable = false;
            // Epp is a single EppBudgetData, written as one nested object. Like Proyecto and
            // CubicacionScConfig, it is an object-valued entry and not a collection.
            var info24 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::MileTo.EppBudgetData>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.BudgetVersionData),
                Converter = null,
                Getter = static obj => ((global::MileTo.BudgetVersionData)obj).Epp,
                Setter = static (obj, value) => ((global::MileTo.BudgetVersionData)obj).Epp = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Epp",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.BudgetVersionData).GetProperty("Epp", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::MileTo.EppBudgetData), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[24] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info24);
            properties[24].IsGetNullable = false;
            properties[24].IsSetNullable = false;
            // ClosingPolicy is a single ClosingPolicySelection value. How it appears in JSON
            // depends on the converter the options resolve for that type, because this entry
            // supplies none.
            var info25 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::MileTo.ClosingPolicySelection>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.BudgetVersionData),
                Converter = null,
                Getter = static obj => ((global::MileTo.BudgetVersionData)obj).ClosingPolicy,
                Setter = static (obj, value) => ((global::MileTo.BudgetVersionData)obj).ClosingPolicy = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ClosingPolicy",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.BudgetVersionData).GetProperty("ClosingPolicy", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::MileTo.ClosingPolicySelection), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Index 25 puts ClosingPolicy second to last.
            properties[25] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info25);
            properties[25].IsGetNullable = false;
            properties[25].IsSetNullable = false;
            // Tipologias is a single TipologiasEdificioData and the last of the 27 entries, so it
            // is the final key written for a BudgetVersionData.
            var info26 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::MileTo.TipologiasEdificioData>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.BudgetVersionData),
                Converter = null,
                Getter = static obj => ((global::MileTo.BudgetVersionData)obj).Tipologias,
                Setter = static (obj, value) => ((global::MileTo.BudgetVersionData)obj).Tipologias = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Tipologias",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.BudgetVersionData).GetProperty("Tipologias", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::MileTo.TipologiasEdificioData), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 26 is the last valid index of the 27-element array. A new property appended
            // after it needs the array length raised to 28.
            properties[26] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info26);
            // Like every entry above, Tipologias is marked non-nullable on get and set. Under
            // RespectNullableAnnotations, a null value throws when written and a JSON null throws
            // when read.
            properties[26].IsGetNullable = false;
            properties[26].IsSetNullable = false;
            // The returned array has all 27 slots filled, with indices matching the blocks above,
            // and the serializer keeps this order when writing BudgetVersionData.
            return properties;
        }
    }
}
