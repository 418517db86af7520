using System;
using System.Buffers;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using MileTo;
namespace MileTo
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(WriteIndented = false)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::MileTo.ProjectFileData))]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.15.3008")]
    public sealed partial class ProjectFileDataJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ProjectFileDataPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[32];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::MileTo.ProjectInfoRow>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.ProjectFileData),
                Converter = null,
                Getter = static obj => ((global::MileTo.ProjectFileData)obj).Proyecto,
                Setter = static (obj, value) => ((global::MileTo.ProjectFileData)obj).Proyecto = value,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Proyecto",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.ProjectFileData).GetProperty("Proyecto", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::MileTo.ProjectInfoRow), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::MileTo.ItemizadoRow>>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.ProjectFileData),
                Converter = null,
                Getter = static obj => ((global::MileTo.ProjectFileData)obj).Itemizado,
                Setter = static (obj, value) => ((global::MileTo.ProjectFileData)obj).Itemizado = value,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Itemizado",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.ProjectFileData).GetProperty("Itemizado", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Collections.Generic.List<global::MileTo.ItemizadoRow>), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::MileTo.MaterialRow>>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.ProjectFileData),
                Converter = null,
                Getter = static obj => ((global::MileTo.ProjectFileData)obj).Materiales,
                Setter = static (obj, value) => ((global::MileTo.ProjectFileData)obj).Materiales = value,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Materiales",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.ProjectFileData).GetProperty("Materiales", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Collections.Generic.List<global::MileTo.MaterialRow>), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::MileTo.CubicacionRow>>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.ProjectFileData),
                Converter = null,
                Getter = static obj => ((global::MileTo.ProjectFileData)obj).Cubicacion,
                Setter = static (obj, value) => ((global::MileTo.ProjectFileData)obj).Cubicacion = value,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Cubicacion",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.ProjectFileData).GetProperty("Cubicacion", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Collections.Generic.List<global::MileTo.CubicacionRow>), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);
            properties[3].IsGetNullable = false;
            properties[3].IsSetNullable = false;

            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::MileTo.TemplateRow>>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.ProjectFileData),
                Converter = null,
                Getter = static obj => ((global::MileTo.ProjectFileData)obj).Plantillas,
                Setter = static (obj, value) => ((global::MileTo.ProjectFileData)obj).Plantillas = value,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Plantillas",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.ProjectFileData).GetProperty("Plantillas", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Collections.Generic.List<global::MileTo.TemplateRow>), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);
            properties[4].IsGetNullable = false;
            properties[4].IsSetNullable = false;

            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::MileTo.ConjuntoElectricoRow>>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.ProjectFileData),
                Converter = null,
                Getter = static obj => ((global::MileTo.ProjectFileData)obj).ConjuntosElectricos,
                Setter = static (obj, value) => ((global::MileTo.ProjectFileData)obj).ConjuntosElectricos = value,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "ConjuntosElectricos",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.ProjectFileData).GetProperty("ConjuntosElectricos", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Collections.Generic.List<global::MileTo.ConjuntoElectricoRow>), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info5);
            properties[5].IsGetNullable = false;
            properties[5].IsSetNullable = false;

            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::MileTo.CubicacionRecursoRow>>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.ProjectFileData),
                Converter = null,
                Getter = static obj => ((global::MileTo.ProjectFileData)obj).CubicacionRecursos,
                Setter = static (obj, value) => ((global::MileTo.ProjectFileData)obj).CubicacionRecursos = value,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "CubicacionRecursos",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.ProjectFileData).GetProperty("CubicacionRecursos", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Collections.Generic.List<global::MileTo.CubicacionRecursoRow>), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info6);
            properties[6].IsGetNullable = false;
            properties[6].IsSetNullable = false;

            var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::MileTo.CubicacionZonaCantidadRow>>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.ProjectFileData),
                Converter = null,
                Getter = static obj => ((global::MileTo.ProjectFileData)obj).CubicacionZonaCantidades,
                Setter = static (obj, value) => ((global::MileTo.ProjectFileData)obj).CubicacionZonaCantidades = value,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "CubicacionZonaCantidades",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.ProjectFileData).GetProperty("CubicacionZonaCantidades", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Collections.Generic.List<global::MileTo.CubicacionZonaCantidadRow>), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info7);
            properties[7].IsGetNullable = false;
            properties[7].IsSetNullable = false;

            var info8 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::MileTo.CubicacionValorizacionRow>>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.ProjectFileData),
                Converter = null,
                Getter = static obj => ((global::MileTo.ProjectFileData)obj).CubicacionValorizaciones,
                Setter = static (obj, value) => ((global::MileTo.ProjectFileData)obj).CubicacionValorizaciones = value,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "CubicacionValorizaciones",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.ProjectFileData).GetProperty("CubicacionValorizaciones", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Collections.Generic.List<global::MileTo.CubicacionValorizacionRow>), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info8);
            properties[8].IsGetNullable = false;
            properties[8].IsSetNullable = false;

            var info9 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::MileTo.PartidaApuVinculoRow>>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.ProjectFileData),
                Converter = null,
                Getter = static obj => ((global::MileTo.ProjectFileData)obj).PartidaApuVinculos,
                Setter = static (obj, value) => ((global::MileTo.ProjectFileData)obj).PartidaApuVinculos = value,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "PartidaApuVinculos",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.ProjectFileData).GetProperty("PartidaApuVinculos", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Collections.Generic.List<global::MileTo.PartidaApuVinculoRow>), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[9] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info9);
            properties[9].IsGetNullable = false;
            properties[9].IsSetNullable = false;

            var info10 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.Dictionary<string, string[]>>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.ProjectFileData),
                Converter = null,
                Getter = static obj => ((global::MileTo.ProjectFileData)obj).QtyHeadersByItem,
                Setter = static (obj, value) => ((global::MileTo.ProjectFileData)obj).QtyHeadersByItem = value,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "QtyHeadersByItem",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.ProjectFileData).GetProperty("QtyHeadersByItem", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Collections.Generic.Dictionary<string, string[]>), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[10] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info10);
            properties[10].IsGetNullable = false;
            properties[10].IsSetNullable = false;

            var info11 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::MileTo.ZonaProyecto>>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.ProjectFileData),
                Converter = null,
                Getter = static obj => ((global::MileTo.ProjectFileData)obj).Zonas,
                Setter = static (obj, value) => ((global::MileTo.ProjectFileData)obj).Zonas = value,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Zonas",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.ProjectFileData).GetProperty("Zonas", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Collections.Generic.List<global::MileTo.ZonaProyecto>), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[11] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info11);
            properties[11].IsGetNullable = false;
            properties[11].IsSetNullable = false;

            var info12 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::MileTo.MeasurementLineRow>>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.ProjectFileData),
                Converter = null,
                Getter = static obj => ((global::MileTo.ProjectFileData)obj).Mediciones,
                Setter = static (obj, value) => ((global::MileTo.ProjectFileData)obj).Mediciones = value,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Mediciones",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.ProjectFileData).GetProperty("Mediciones", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Collections.Generic.List<global::MileTo.MeasurementLineRow>), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[12] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info12);
            properties[12].IsGetNullable = false;
            properties[12].IsSetNullable = false;

            var info13 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::MileTo.BudgetVersionRow>>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.ProjectFileData),
                Converter = null,
                Getter = static obj => ((global::MileTo.ProjectFileData)obj).Versiones,
                Setter = static (obj, value) => ((global::MileTo.ProjectFileData)obj).Versiones = value,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Versiones",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.ProjectFileData).GetProperty("Versiones", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Collections.Generic.List<global::MileTo.BudgetVersionRow>), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[13] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info13);
            properties[13].IsGetNullable = false;
            properties[13].IsSetNullable = false;

            var info14 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::MileTo.ApuRow>>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.ProjectFileData),
                Converter = null,
                Getter = static obj => ((global::MileTo.ProjectFileData)obj).Apus,
                Setter = static (obj, value) => ((global::MileTo.ProjectFileData)obj).Apus = value,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Apus",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.ProjectFileData).GetProperty("Apus", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Collections.Generic.List<global::MileTo.ApuRow>), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[14] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info14);
            properties[14].IsGetNullable = false;
            properties[14].IsSetNullable = false;

            var info15 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::MileTo.ChangeOrderRow>>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.ProjectFileData),
                Converter = null,
                Getter = static obj => ((global::MileTo.ProjectFileData)obj).OrdenesCambio,
                Setter = static (obj, value) => ((global::MileTo.ProjectFileData)obj).OrdenesCambio = value,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "OrdenesCambio",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.ProjectFileData).GetProperty("OrdenesCambio", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Collections.Generic.List<global::MileTo.ChangeOrderRow>), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[15] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info15);
            properties[15].IsGetNullable = false;
            properties[15].IsSetNullable = false;

            var info16 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::MileTo.CuadroCargaSCRow>>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.ProjectFileData),
                Converter = null,
                Getter = static obj => ((global::MileTo.ProjectFileData)obj).CubicacionSC,
                Setter = static (obj, value) => ((global::MileTo.ProjectFileData)obj).CubicacionSC = value,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "CubicacionSC",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.ProjectFileData).GetProperty("CubicacionSC", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Collections.Generic.List<global::MileTo.CuadroCargaSCRow>), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[16] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info16);
            properties[16].IsGetNullable = false;
            properties[16].IsSetNullable = false;

            var info17 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::MileTo.CubicacionScConfig>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.ProjectFileData),
                Converter = null,
                Getter = static obj => ((global::MileTo.ProjectFileData)obj).CubicacionScConfig,
                Setter = static (obj, value) => ((global::MileTo.ProjectFileData)obj).CubicacionScConfig = value,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "CubicacionScConfig",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.ProjectFileData).GetProperty("CubicacionScConfig", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::MileTo.CubicacionScConfig), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[17] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info17);
            properties[17].IsGetNullable = false;
            properties[17].IsSetNullable = false;

            var info18 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::MileTo.HojaCubicacionItem>>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.ProjectFileData),
                Converter = null,
                Getter = static obj => ((global::MileTo.ProjectFileData)obj).HojaCubicacion,
                Setter = static (obj, value) => ((global::MileTo.ProjectFileData)obj).HojaCubicacion = value,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "HojaCubicacion",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.ProjectFileData).GetProperty("HojaCubicacion", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Collections.Generic.List<global::MileTo.HojaCubicacionItem>), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[18] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info18);
            properties[18].IsGetNullable = false;
            properties[18].IsSetNullable = false;

            var info19 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::MileTo.SolicitudItemRow>>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.ProjectFileData),
                Converter = null,
                Getter = static obj => ((global::MileTo.ProjectFileData)obj).Solicitudes,
                Setter = static (obj, value) => ((global::MileTo.ProjectFileData)obj).Solicitudes = value,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Solicitudes",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.ProjectFileData).GetProperty("Solicitudes", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Collections.Generic.List<global::MileTo.SolicitudItemRow>), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[19] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info19);
            properties[19].IsGetNullable = false;
            properties[19].IsSetNullable = false;

            var info20 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::MileTo.MoDirectaRow>>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.ProjectFileData),
                Converter = null,
                Getter = static obj => ((global::MileTo.ProjectFileData)obj).MoDirecta,
                Setter = static (obj, value) => ((global::MileTo.ProjectFileData)obj).MoDirecta = value,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "MoDirecta",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.ProjectFileData).GetProperty("MoDirecta", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Collections.Generic.List<global::MileTo.MoDirectaRow>), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[20] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info20);
            properties[20].IsGetNullable = false;
            properties[20].IsSetNullable = false;

            var info21 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::MileTo.MoIndirectaRow>>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.ProjectFileData),
                Converter = null,
                Getter = static obj => ((global::MileTo.ProjectFileData)obj).MoIndirecta,
                Setter = static (obj, value) => ((global::MileTo.ProjectFileData)obj).MoIndirecta = value,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "MoIndirecta",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.ProjectFileData).GetProperty("MoIndirecta", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Collections.Generic.List<global::MileTo.MoIndirectaRow>), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[21] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info21);
            properties[21].IsGetNullable = false;
            properties[21].IsSetNullable = false;

            var info22 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::MileTo.GastoOperacionalRow>>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.ProjectFileData),
                Converter = null,
                Getter = static obj => ((global::MileTo.ProjectFileData)obj).GastosOperacionales,
                Setter = static (obj, value) => ((global::MileTo.ProjectFileData)obj).GastosOperacionales = value,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "GastosOperacionales",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.ProjectFileData).GetProperty("GastosOperacionales", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Collections.Generic.List<global::MileTo.GastoOperacionalRow>), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[22] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info22);
            properties[22].IsGetNullable = false;
            properties[22].IsSetNullable = false;

            var info23 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::MileTo.MoProjectionTaskRow>>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.ProjectFileData),
                Converter = null,
                Getter = static obj => ((global::MileTo.ProjectFileData)obj).MoProjectionTasks,
                Setter = static (obj, value) => ((global::MileTo.ProjectFileData)obj).MoProjectionTasks = value,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "MoProjectionTasks",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.ProjectFileData).GetProperty("MoProjectionTasks", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Collections.Generic.List<global::MileTo.MoProjectionTaskRow>), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[23] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info23);
            properties[23].IsGetNullable = false;
            properties[23].IsSetNullable = false;

            var info24 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::MileTo.NegotiatedDiscountRow>>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.ProjectFileData),
                Converter = null,
                Getter = static obj => ((global::MileTo.ProjectFileData)obj).NegotiatedDiscounts,
                Setter = static (obj, value) => ((global::MileTo.ProjectFileData)obj).NegotiatedDiscounts = value,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "NegotiatedDiscounts",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.ProjectFileData).GetProperty("NegotiatedDiscounts", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Collections.Generic.List<global::MileTo.NegotiatedDiscountRow>), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[24] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info24);
            properties[24].IsGetNullable = false;
            properties[24].IsSetNullable = false;

            var info25 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::MileTo.StaffingRoleRow>>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.ProjectFileData),
                Converter = null,
                Getter = static obj => ((global::MileTo.ProjectFileData)obj).StaffingPlan,
                Setter = static (obj, value) => ((global::MileTo.ProjectFileData)obj).StaffingPlan = value,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "StaffingPlan",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.ProjectFileData).GetProperty("StaffingPlan", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Collections.Generic.List<global::MileTo.StaffingRoleRow>), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[25] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info25);
            properties[25].IsGetNullable = false;
            properties[25].IsSetNullable = false;

            var info26 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::MileTo.EppBudgetData>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.ProjectFileData),
                Converter = null,
                Getter = static obj => ((global::MileTo.ProjectFileData)obj).Epp,
                Setter = static (obj, value) => ((global::MileTo.ProjectFileData)obj).Epp = value,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Epp",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.ProjectFileData).GetProperty("Epp", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::MileTo.EppBudgetData), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[26] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info26);
            properties[26].IsGetNullable = false;
            properties[26].IsSetNullable = false;

            var info27 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::MileTo.ClosingPolicySelection>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.ProjectFileData),
                Converter = null,
                Getter = static obj => ((global::MileTo.ProjectFileData)obj).ClosingPolicy,
                Setter = static (obj, value) => ((global::MileTo.ProjectFileData)obj).ClosingPolicy = value,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "ClosingPolicy",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.ProjectFileData).GetProperty("ClosingPolicy", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::MileTo.ClosingPolicySelection), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[27] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info27);
            properties[27].IsGetNullable = false;
            properties[27].IsSetNullable = false;

            var info28 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::MileTo.TipologiasEdificioData>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.ProjectFileData),
                Converter = null,
                Getter = static obj => ((global::MileTo.ProjectFileData)obj).Tipologias,
                Setter = static (obj, value) => ((global::MileTo.ProjectFileData)obj).Tipologias = value,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Tipologias",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.ProjectFileData).GetProperty("Tipologias", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::MileTo.TipologiasEdificioData), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[28] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info28);
            properties[28].IsGetNullable = false;
            properties[28].IsSetNullable = false;

            var info29 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::MileTo.EstadoPagoMesRow>>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.ProjectFileData),
                Converter = null,
                Getter = static obj => ((global::MileTo.ProjectFileData)obj).EstadoPagoMeses,
                Setter = static (obj, value) => ((global::MileTo.ProjectFileData)obj).EstadoPagoMeses = value,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "EstadoPagoMeses",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.ProjectFileData).GetProperty("EstadoPagoMeses", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Collections.Generic.List<global::MileTo.EstadoPagoMesRow>), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[29] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info29);
            properties[29].IsGetNullable = false;
            properties[29].IsSetNullable = false;

            var info30 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::MileTo.EstadoPagoConfig>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.ProjectFileData),
                Converter = null,
                Getter = static obj => ((global::MileTo.ProjectFileData)obj).EstadoPagoConfig,
                Setter = static (obj, value) => ((global::MileTo.ProjectFileData)obj).EstadoPagoConfig = value,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "EstadoPagoConfig",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.ProjectFileData).GetProperty("EstadoPagoConfig", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::MileTo.EstadoPagoConfig), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[30] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info30);
            properties[30].IsGetNullable = false;
            properties[30].IsSetNullable = false;

            var info31 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MileTo.ProjectFileData),
                Converter = null,
                Getter = static obj => ((global::MileTo.ProjectFileData)obj).ActiveVersionId,
                Setter = static (obj, value) => ((global::MileTo.ProjectFileData)obj).ActiveVersionId = value,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "ActiveVersionId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MileTo.ProjectFileData).GetProperty("ActiveVersionId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[31] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info31);
            properties[31].IsGetNullable = false;
            properties[31].IsSetNullable = false;


            return properties;
        }
    }
}
