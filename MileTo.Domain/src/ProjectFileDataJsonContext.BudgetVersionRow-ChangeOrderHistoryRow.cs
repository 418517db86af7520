/*
 * Turns budget version rows and their snapshots into JSON, and supplies the JSON metadata that
 * System.Text.Json uses for BudgetVersionRow and ChangeOrderHistoryRow. Each public type-info
 * property looks itself up once through Options and caches the result. That lookup leads to the
 * matching Create_ method. The Create_ method either takes the type info for a converter
 * registered in the options, or builds object metadata from a parameterless constructor, a
 * property-metadata initializer and a direct serialize handler. BudgetVersionRowSerializeHandler
 * writes the row's scalar fields and then passes its Snapshot to
 * BudgetVersionDataSerializeHandler. That method writes each snapshot section through the per-type
 * handlers of this partial class. All JSON keys come from the class's static PropName_ members.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace MileTo
{
    public sealed partial class ProjectFileDataJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Writes a BudgetVersionData as a single JSON object with a fixed key order: project info,
        /// then the list sections, the quantity-header dictionary, and finally the Epp,
        /// ClosingPolicy and Tipologias objects. Each key is written first and then handed to a
        /// handler for that section's type. That handler must write exactly one JSON value, or the
        /// writer is left holding a property name with no value and the next WritePropertyName call
        /// fails. Reordering these pairs changes the key order in saved files but not the set of
        /// keys.
        /// </summary>
        private void BudgetVersionDataSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::MileTo.BudgetVersionData value)
        {
            // A null snapshot becomes the JSON literal null instead of an object. This means a
            // caller that has already written a property name, as BudgetVersionRowSerializeHandler
            // does for Snapshot, still gets a value after it.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            // Opens the object that WriteEndObject at the end closes. Every early return must come
            // before this line, or the writer is left with an open object.
            writer.WriteStartObject();
            writer.WritePropertyName(global::MileTo.ProjectFileDataJsonContext.PropName_Proyecto);
            // The value is passed through without a null check, so how a missing section is
            // written depends on the handler for its type.
            this.ProjectInfoRowSerializeHandler(writer, value.Proyecto);
            writer.WritePropertyName(global::MileTo.ProjectFileDataJsonContext.PropName_Itemizado);
            this.ListItemizadoRowSerializeHandler(writer, value.Itemizado);
            writer.WritePropertyName(global::MileTo.ProjectFileDataJsonContext.PropName_Materiales);
            this.ListMaterialRowSerializeHandler(writer, value.Materiales);
            writer.WritePropertyName(global::MileTo.ProjectFileDataJsonContext.PropName_Cubicacion);
            this.ListCubicacionRowSerializeHandler(writer, value.Cubicacion);
            writer.WritePropertyName(global::MileTo.ProjectFileDataJsonContext.PropName_Plantillas);
            this.ListTemplateRowSerializeHandler(writer, value.Plantillas);
            writer.WritePropertyName(global::MileTo.ProjectFileDataJsonContext.PropName_ConjuntosElectricos);
            this.ListConjuntoElectricoRowSerializeHandler(writer, value.ConjuntosElectricos);
            writer.WritePropertyName(global::MileTo.ProjectFileDataJsonContext.PropName_CubicacionRecursos);
            this.ListCubicacionRecursoRowSerializeHandler(writer, value.CubicacionRecursos);
            writer.WritePropertyName(global::MileTo.ProjectFileDataJsonContext.PropName_CubicacionZonaCantidades);
            this.ListCubicacionZonaCantidadRowSerializeHandler(writer, value.CubicacionZonaCantidades);
            writer.WritePropertyName(global::MileTo.ProjectFileDataJsonContext.PropName_CubicacionValorizaciones);
            this.ListCubicacionValorizacionRowSerializeHandler(writer, value.CubicacionValorizaciones);
            writer.WritePropertyName(global::MileTo.ProjectFileDataJsonContext.PropName_PartidaApuVinculos);
            this.ListPartidaApuVinculoRowSerializeHandler(writer, value.PartidaApuVinculos);
            writer.WritePropertyName(global::MileTo.ProjectFileDataJsonContext.PropName_QtyHeadersByItem);
            // QtyHeadersByItem is the only dictionary section in the snapshot. Its
            // key-to-string-array shape is written by its own handler, not by a list handler.
            this.DictionaryStringStringArraySerializeHandler(writer, value.QtyHeadersByItem);
            writer.WritePropertyName(global::MileTo.ProjectFileDataJsonContext.PropName_Zonas);
            this.ListZonaProyectoSerializeHandler(writer, value.Zonas);
            writer.WritePropertyName(global::MileTo.ProjectFileDataJsonContext.PropName_Mediciones);
            this.ListMeasurementLineRowSerializeHandler(writer, value.Mediciones);
            writer.WritePropertyName(global::MileTo.ProjectFileDataJsonContext.PropName_Apus);
            this.ListApuRowSerializeHandler(writer, value.Apus);
            writer.WritePropertyName(global::MileTo.ProjectFileDataJsonContext.PropName_OrdenesCambio);
            this.ListChangeOrderRowSerializeHandler(writer, value.OrdenesCambio);
            writer.WritePropertyName(global::MileTo.ProjectFileDataJsonContext.PropName_CubicacionSC);
            this.ListCuadroCargaSCRowSerializeHandler(writer, value.CubicacionSC);
            writer.WritePropertyName(global::MileTo.ProjectFileDataJsonContext.PropName_CubicacionScConfig);
            // CubicacionScConfig is a single object placed between list sections. Its handler
            // writes one object value, not an array.
            this.CubicacionScConfigSerializeHandler(writer, value.CubicacionScConfig);
            writer.WritePropertyName(global::MileTo.ProjectFileDataJsonContext.PropName_Solicitudes);
            this.ListSolicitudItemRowSerializeHandler(writer, value.Solicitudes);
            writer.WritePropertyName(global::MileTo.ProjectFileDataJsonContext.PropName_MoDirecta);
            this.ListMoDirectaRowSerializeHandler(writer, value.MoDirecta);
            writer.WritePropertyName(global::MileTo.ProjectFileDataJsonContext.PropName_MoIndirecta);
            this.ListMoIndirectaRowSerializeHandler(writer, value.MoIndirecta);
            writer.WritePropertyName(global::MileTo.ProjectFileDataJsonContext.PropName_GastosOperacionales);
            this.ListGastoOperacionalRowSerializeHandler(writer, value.GastosOperacionales);
            writer.WritePropertyName(global::MileTo.ProjectFileDataJsonContext.PropName_MoProjectionTasks);
            this.ListMoProjectionTaskRowSerializeHandler(writer, value.MoProjectionTasks);
            writer.WritePropertyName(global::MileTo.ProjectFileDataJsonContext.PropName_NegotiatedDiscounts);
            this.ListNegotiatedDiscountRowSerializeHandler(writer, value.NegotiatedDiscounts);
            writer.WritePropertyName(global::MileTo.ProjectFileDataJsonContext.PropName_StaffingPlan);
            this.ListStaffingRoleRowSerializeHandler(writer, value.StaffingPlan);
            writer.WritePropertyName(global::MileTo.ProjectFileDataJsonContext.PropName_Epp);
            // The last three sections (Epp, ClosingPolicy, Tipologias) are single objects, each
            // written by its own handler right after its key.
            this.EppBudgetDataSerializeHandler(writer, value.Epp);
            writer.WritePropertyName(global::MileTo.ProjectFileDataJsonContext.PropName_ClosingPolicy);
            this.ClosingPolicySelectionSerializeHandler(writer, value.ClosingPolicy);
            writer.WritePropertyName(global::MileTo.ProjectFileDataJsonContext.PropName_Tipologias);
            this.TipologiasEdificioDataSerializeHandler(writer, value.Tipologias);
            // Closes the object opened above. If a key/value pair were added without this call,
            // the writer would throw when the surrounding row closes its own object.
            writer.WriteEndObject();
        }

        /// <summary>
        /// Returns the metadata for BudgetVersionRow and resolves it through Options on the first
        /// read only. Options.GetTypeInfo goes through the configured resolvers and casts the
        /// result to the typed form. The ??= is not locked. Two threads reading it at first use can
        /// therefore both resolve it, and the field keeps whichever assignment lands last.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MileTo.BudgetVersionRow> BudgetVersionRow
        {
            get => _BudgetVersionRow ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MileTo.BudgetVersionRow>)Options.GetTypeInfo(typeof(global::MileTo.BudgetVersionRow));
        }
        
        /// <summary>
        /// Builds the metadata for BudgetVersionRow from the given options. If the options carry a
        /// converter for BudgetVersionRow, TryGetTypeInfoForRuntimeCustomConverter supplies that
        /// type info and none of the object metadata below is built. In both cases this context is
        /// recorded as the resolver that produced the result.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MileTo.BudgetVersionRow> Create_BudgetVersionRow(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::MileTo.BudgetVersionRow>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MileTo.BudgetVersionRow> typeInfo))
            {
                // Describes how to handle BudgetVersionRow as an object. It is created through its
                // parameterless constructor, with no constructor-parameter binding. Its properties
                // come from BudgetVersionRowPropInit using the options captured here; the lambda
                // ignores the argument it receives. Attributes are read from the parameterless
                // instance constructor found by reflection. The direct writer is
                // BudgetVersionRowSerializeHandler.
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::MileTo.BudgetVersionRow> objectInfo = new()
                {
                    ObjectCreator = static () => new global::MileTo.BudgetVersionRow(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => ProjectFileDataJsonContext.BudgetVersionRowPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::MileTo.BudgetVersionRow).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Type.EmptyTypes, modifiers: null),
                    SerializeHandler = this.BudgetVersionRowSerializeHandler
                };
                // CreateObjectInfo turns the description into a JsonTypeInfo. Property metadata is
                // produced later through PropertyMetadataInitializer, not at this point.
                typeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::MileTo.BudgetVersionRow>(options, objectInfo);
                // A null NumberHandling sets no per-type rule, so the number handling in the
                // options applies. For example, MontoVentaUf is read as a quoted string only if
                // the options allow that.
                typeInfo.NumberHandling = null;
            }
            // Set after the branch so that both the converter path and the metadata path report
            // this context as their origin.
            typeInfo.OriginatingResolver = (global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver)this;
            return typeInfo;
        }

        /// <summary>
        /// Builds the metadata for the ten serialized properties of BudgetVersionRow. The array
        /// indices follow the same order in which BudgetVersionRowSerializeHandler writes the
        /// fields. Adding a property means growing the array size, adding an entry here and adding
        /// a write call in the handler, or the two paths will disagree.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] BudgetVersionRowPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[10];

            // Describes Id as a public, non-virtual property with a static getter and setter that
            // cast the boxed row. There is no custom converter, ignore condition, JsonInclude or
            // extension-data flag. Because JsonPropertyName is null, the JSON key is derived from
            // PropertyName "Id" using the naming policy in the options.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.BudgetVersionRow),
                Converter = null,
                Getter = static obj => ((global::MileTo.BudgetVersionRow)obj).Id,
                Setter = static (obj, value) => ((global::MileTo.BudgetVersionRow)obj).Id = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.BudgetVersionRow).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Type.EmptyTypes, modifiers: null),
            };
            // Turns the description into the JsonPropertyInfo for Id, using the options so that
            // the string converter and naming policy are applied.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            // Marks Id as non-nullable for both reading and writing. When the options respect
            // nullable annotations, a null Id on write, or a JSON null for Id on read, raises a
            // JsonException instead of passing through.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;
            
            // Codigo uses the same shape as Id: a string property with a cast getter and setter,
            // named by the options' naming policy.
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.BudgetVersionRow),
                Converter = null,
                Getter = static obj => ((global::MileTo.BudgetVersionRow)obj).Codigo,
                Setter = static (obj, value) => ((global::MileTo.BudgetVersionRow)obj).Codigo = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Codigo",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.BudgetVersionRow).GetProperty("Codigo", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            // The same non-null rule as Id applies to Codigo when nullable annotations are
            // respected.
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;
            
            // Nombre follows the same string pattern. Its key is derived from "Nombre".
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.BudgetVersionRow),
                Converter = null,
                Getter = static obj => ((global::MileTo.BudgetVersionRow)obj).Nombre,
                Setter = static (obj, value) => ((global::MileTo.BudgetVersionRow)obj).Nombre = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Nombre",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.BudgetVersionRow).GetProperty("Nombre", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info2);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;
            
            // Estado is stored as a plain string. This metadata places no limit on its values.
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.BudgetVersionRow),
                Converter = null,
                Getter = static obj => ((global::MileTo.BudgetVersionRow)obj).Estado,
                Setter = static (obj, value) => ((global::MileTo.BudgetVersionRow)obj).Estado = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Estado",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.BudgetVersionRow).GetProperty("Estado", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info3);
            properties[3].IsGetNullable = false;
            properties[3].IsSetNullable = false;
            
            // Nota is also marked non-nullable below. With nullable annotations respected, an
            // absent note must be an empty string, not null.
            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.BudgetVersionRow),
                Converter = null,
                Getter = static obj => ((global::MileTo.BudgetVersionRow)obj).Nota,
                Setter = static (obj, value) => ((global::MileTo.BudgetVersionRow)obj).Nota = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Nota",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.BudgetVersionRow).GetProperty("Nota", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info4);
            properties[4].IsGetNullable = false;
            properties[4].IsSetNullable = false;
            
            // CreadoPor is the last of the six string properties, which all share the non-nullable
            // marking.
            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.BudgetVersionRow),
                Converter = null,
                Getter = static obj => ((global::MileTo.BudgetVersionRow)obj).CreadoPor,
                Setter = static (obj, value) => ((global::MileTo.BudgetVersionRow)obj).CreadoPor = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CreadoPor",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.BudgetVersionRow).GetProperty("CreadoPor", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info5);
            properties[5].IsGetNullable = false;
            properties[5].IsSetNullable = false;
            
            // FechaCreacion is a DateTime value type, so it has no nullability flags like those
            // set on the string entries. It is read and written through the options' DateTime
            // converter.
            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTime>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.BudgetVersionRow),
                Converter = null,
                Getter = static obj => ((global::MileTo.BudgetVersionRow)obj).FechaCreacion,
                Setter = static (obj, value) => ((global::MileTo.BudgetVersionRow)obj).FechaCreacion = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "FechaCreacion",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.BudgetVersionRow).GetProperty("FechaCreacion", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.DateTime), global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.DateTime>(options, info6);
            
            // FechaModificacion is a second DateTime with the same handling as FechaCreacion.
            // Nothing here requires it to be later than the creation date.
            var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTime>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.BudgetVersionRow),
                Converter = null,
                Getter = static obj => ((global::MileTo.BudgetVersionRow)obj).FechaModificacion,
                Setter = static (obj, value) => ((global::MileTo.BudgetVersionRow)obj).FechaModificacion = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "FechaModificacion",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.BudgetVersionRow).GetProperty("FechaModificacion", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.DateTime), global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.DateTime>(options, info7);
            
            // MontoVentaUf is a decimal. With no property-level NumberHandling, the options decide
            // whether it may be read from a JSON string, such as "12.5", as well as from a number.
            var info8 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<decimal>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.BudgetVersionRow),
                Converter = null,
                Getter = static obj => ((global::MileTo.BudgetVersionRow)obj).MontoVentaUf,
                Setter = static (obj, value) => ((global::MileTo.BudgetVersionRow)obj).MontoVentaUf = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MontoVentaUf",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.BudgetVersionRow).GetProperty("MontoVentaUf", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(decimal), global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<decimal>(options, info8);

            // Snapshot holds the full BudgetVersionData. Its own metadata is resolved through the
            // options when the property info is created, so nested sections use the metadata of
            // their own types.
            var info9 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::MileTo.BudgetVersionData>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.BudgetVersionRow),
                Converter = null,
                Getter = static obj => ((global::MileTo.BudgetVersionRow)obj).Snapshot,
                Setter = static (obj, value) => ((global::MileTo.BudgetVersionRow)obj).Snapshot = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Snapshot",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.BudgetVersionRow).GetProperty("Snapshot", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::MileTo.BudgetVersionData), global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[9] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::MileTo.BudgetVersionData>(options, info9);
            // Snapshot is marked non-nullable. When nullable annotations are respected, a row
            // whose Snapshot is null fails on the metadata path. The direct handler below instead
            // writes null through BudgetVersionDataSerializeHandler.
            properties[9].IsGetNullable = false;
            properties[9].IsSetNullable = false;

            // The returned array becomes the property list of the BudgetVersionRow type info. Its
            // order is the metadata-path write order.
            return properties;
        }
        
        /// <summary>
        /// Writes a BudgetVersionRow directly with Utf8JsonWriter, skipping the per-property
        /// metadata. System.Text.Json uses it only when the options allow the fast path; otherwise
        /// it writes through the property infos built above. Its keys are the fixed PropName_
        /// values, not names derived from the options at run time.
        /// </summary>
        private void BudgetVersionRowSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::MileTo.BudgetVersionRow value)
        {
            // A null row becomes JSON null, so a list handler can write a null element without
            // skipping it.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartObject();
            // WriteString with a null string writes the JSON literal null. A null Id therefore
            // appears as "null" in the output here, instead of raising the error the metadata path
            // can raise.
            writer.WriteString(global::MileTo.ProjectFileDataJsonContext.PropName_Id, value.Id);
            writer.WriteString(global::MileTo.ProjectFileDataJsonContext.PropName_Codigo, value.Codigo);
            writer.WriteString(global::MileTo.ProjectFileDataJsonContext.PropName_Nombre, value.Nombre);
            writer.WriteString(global::MileTo.ProjectFileDataJsonContext.PropName_Estado, value.Estado);
            writer.WriteString(global::MileTo.ProjectFileDataJsonContext.PropName_Nota, value.Nota);
            writer.WriteString(global::MileTo.ProjectFileDataJsonContext.PropName_CreadoPor, value.CreadoPor);
            // DateTime values go through WriteString, so they are written as ISO 8601 round-trip
            // text. A Kind of Utc adds a trailing Z.
            writer.WriteString(global::MileTo.ProjectFileDataJsonContext.PropName_FechaCreacion, value.FechaCreacion);
            writer.WriteString(global::MileTo.ProjectFileDataJsonContext.PropName_FechaModificacion, value.FechaModificacion);
            // The decimal is written as a JSON number with its scale kept. For example, 1500.50 is
            // written as 1500.50, not as a string.
            writer.WriteNumber(global::MileTo.ProjectFileDataJsonContext.PropName_MontoVentaUf, value.MontoVentaUf);
            // The Snapshot key is written on its own, because its value is a whole object produced
            // by BudgetVersionDataSerializeHandler. That handler writes null when the Snapshot is
            // null.
            writer.WritePropertyName(global::MileTo.ProjectFileDataJsonContext.PropName_Snapshot);
            this.BudgetVersionDataSerializeHandler(writer, value.Snapshot);
            // Closes the row object. For a non-null row, the Snapshot object is always complete
            // inside it.
            writer.WriteEndObject();
        }

        /// <summary>
        /// Returns the metadata for ChangeOrderHistoryRow on the same cached, resolve-once pattern
        /// as BudgetVersionRow. The same unlocked ??= means concurrent first reads may each call
        /// GetTypeInfo.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MileTo.ChangeOrderHistoryRow> ChangeOrderHistoryRow
        {
            get => _ChangeOrderHistoryRow ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MileTo.ChangeOrderHistoryRow>)Options.GetTypeInfo(typeof(global::MileTo.ChangeOrderHistoryRow));
        }
        
        /// <summary>
        /// Builds the metadata for ChangeOrderHistoryRow in the same order as
        /// Create_BudgetVersionRow. A converter registered in the options takes precedence;
        /// otherwise object metadata is built from the parameterless constructor,
        /// ChangeOrderHistoryRowPropInit and ChangeOrderHistoryRowSerializeHandler.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MileTo.ChangeOrderHistoryRow> Create_ChangeOrderHistoryRow(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::MileTo.ChangeOrderHistoryRow>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MileTo.ChangeOrderHistoryRow> typeInfo))
            {
                // The property initializer captures the outer options and ignores its own
                // argument. The constructor attribute provider looks up the public or non-public
                // parameterless instance constructor.
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::MileTo.ChangeOrderHistoryRow> objectInfo = new()
                {
                    ObjectCreator = static () => new global::MileTo.ChangeOrderHistoryRow(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => ProjectFileDataJsonContext.ChangeOrderHistoryRowPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::MileTo.ChangeOrderHistoryRow).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Type.EmptyTypes, modifiers: null),
                    SerializeHandler = this.ChangeOrderHistoryRowSerializeHandler
                };
                // Creates the object type info. The property list is filled in later from
                // ChangeOrderHistoryRowPropInit.
                typeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::MileTo.ChangeOrderHistoryRow>(options, objectInfo);
                // Leaves number handling to the options, as is done for BudgetVersionRow.
                typeInfo.NumberHandling = null;
            }
            // Applied on both branches so that the returned type info, whether converter-backed or
            // built here, names this context as its resolver.
            typeInfo.OriginatingResolver = (global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver)this;
            return typeInfo;
        }
    }
}
