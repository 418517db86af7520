/*
 * Turns a project file object into JSON and supplies the serializer's description of the
 * ProjectInfoRow type. The project file object is written as one JSON object: each section is
 * written under its own property name, in a fixed order, and each section's value is passed to the
 * serialize handler for its type. The ProjectInfoRow property fetches that type's metadata from
 * Options on first use and keeps it for later calls. Create_ProjectInfoRow builds the metadata,
 * either from a custom converter registered in the options or from a description of the type's
 * constructor and properties.
 */
using System.CodeDom.Compiler;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace MileTo;
#nullable disable annotations
public sealed partial class ProjectFileDataJsonContext : JsonSerializerContext
{
    private void ProjectFileDataSerializeHandler(Utf8JsonWriter writer, ProjectFileData value)
    {
        // A null project file is written as the JSON literal null instead of an object, and no
        // section handlers run.
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        // The order of the WritePropertyName calls below sets the key order in the JSON output.
        // Each property name must be followed at once by exactly one value, so a name and its
        // handler call must be moved together.
        writer.WriteStartObject();
        writer.WritePropertyName(PropName_Proyecto);
        ProjectInfoRowSerializeHandler(writer, value.Proyecto);
        writer.WritePropertyName(PropName_Itemizado);
        ListItemizadoRowSerializeHandler(writer, value.Itemizado);
        writer.WritePropertyName(PropName_Materiales);
        ListMaterialRowSerializeHandler(writer, value.Materiales);
        writer.WritePropertyName(PropName_Cubicacion);
        ListCubicacionRowSerializeHandler(writer, value.Cubicacion);
        writer.WritePropertyName(PropName_Plantillas);
        ListTemplateRowSerializeHandler(writer, value.Plantillas);
        writer.WritePropertyName(PropName_ConjuntosElectricos);
        ListConjuntoElectricoRowSerializeHandler(writer, value.ConjuntosElectricos);
        writer.WritePropertyName(PropName_CubicacionRecursos);
        ListCubicacionRecursoRowSerializeHandler(writer, value.CubicacionRecursos);
        writer.WritePropertyName(PropName_CubicacionZonaCantidades);
        ListCubicacionZonaCantidadRowSerializeHandler(writer, value.CubicacionZonaCantidades);
        writer.WritePropertyName(PropName_CubicacionValorizaciones);
        ListCubicacionValorizacionRowSerializeHandler(writer, value.CubicacionValorizaciones);
        writer.WritePropertyName(PropName_PartidaApuVinculos);
        ListPartidaApuVinculoRowSerializeHandler(writer, value.PartidaApuVinculos);
        writer.WritePropertyName(PropName_QtyHeadersByItem);
        // QtyHeadersByItem is a dictionary, so it is written as a nested object keyed by string,
        // not as an array like most sections.
        DictionaryStringStringArraySerializeHandler(writer, value.QtyHeadersByItem);
        writer.WritePropertyName(PropName_Zonas);
        ListZonaProyectoSerializeHandler(writer, value.Zonas);
        writer.WritePropertyName(PropName_Mediciones);
        ListMeasurementLineRowSerializeHandler(writer, value.Mediciones);
        writer.WritePropertyName(PropName_Versiones);
        ListBudgetVersionRowSerializeHandler(writer, value.Versiones);
        writer.WritePropertyName(PropName_Apus);
        ListApuRowSerializeHandler(writer, value.Apus);
        writer.WritePropertyName(PropName_OrdenesCambio);
        ListChangeOrderRowSerializeHandler(writer, value.OrdenesCambio);
        writer.WritePropertyName(PropName_CubicacionSC);
        ListCuadroCargaSCRowSerializeHandler(writer, value.CubicacionSC);
        writer.WritePropertyName(PropName_CubicacionScConfig);
        CubicacionScConfigSerializeHandler(writer, value.CubicacionScConfig);
        writer.WritePropertyName(PropName_HojaCubicacion);
        ListHojaCubicacionItemSerializeHandler(writer, value.HojaCubicacion);
        writer.WritePropertyName(PropName_Solicitudes);
        ListSolicitudItemRowSerializeHandler(writer, value.Solicitudes);
        writer.WritePropertyName(PropName_MoDirecta);
        ListMoDirectaRowSerializeHandler(writer, value.MoDirecta);
        writer.WritePropertyName(PropName_MoIndirecta);
        ListMoIndirectaRowSerializeHandler(writer, value.MoIndirecta);
        writer.WritePropertyName(PropName_GastosOperacionales);
        ListGastoOperacionalRowSerializeHandler(writer, value.GastosOperacionales);
        writer.WritePropertyName(PropName_MoProjectionTasks);
        ListMoProjectionTaskRowSerializeHandler(writer, value.MoProjectionTasks);
        writer.WritePropertyName(PropName_NegotiatedDiscounts);
        ListNegotiatedDiscountRowSerializeHandler(writer, value.NegotiatedDiscounts);
        writer.WritePropertyName(PropName_StaffingPlan);
        ListStaffingRoleRowSerializeHandler(writer, value.StaffingPlan);
        writer.WritePropertyName(PropName_Epp);
        EppBudgetDataSerializeHandler(writer, value.Epp);
        writer.WritePropertyName(PropName_ClosingPolicy);
        ClosingPolicySelectionSerializeHandler(writer, value.ClosingPolicy);
        writer.WritePropertyName(PropName_Tipologias);
        TipologiasEdificioDataSerializeHandler(writer, value.Tipologias);
        writer.WritePropertyName(PropName_EstadoPagoMeses);
        ListEstadoPagoMesRowSerializeHandler(writer, value.EstadoPagoMeses);
        writer.WritePropertyName(PropName_EstadoPagoConfig);
        EstadoPagoConfigSerializeHandler(writer, value.EstadoPagoConfig);
        // ActiveVersionId goes through WriteString, which writes the name and the value in one
        // call, unlike the sections above, which write the name first and then call a handler.
        writer.WriteString(PropName_ActiveVersionId, value.ActiveVersionId);
        writer.WriteEndObject();
    }

    public JsonTypeInfo<ProjectInfoRow> ProjectInfoRow
    {
        // The ??= pattern means Options.GetTypeInfo runs only while the field is still null. Every
        // later read returns the cached metadata.
        get => _ProjectInfoRow ?? (_ProjectInfoRow = (JsonTypeInfo<ProjectInfoRow>)Options.GetTypeInfo(typeof(ProjectInfoRow)));
    }

    private JsonTypeInfo<ProjectInfoRow> Create_ProjectInfoRow(JsonSerializerOptions options)
    {
        // If the options contain a custom converter for ProjectInfoRow, its metadata is used as
        // is, and the object description below is skipped.
        if (!TryGetTypeInfoForRuntimeCustomConverter<ProjectInfoRow>(options, out JsonTypeInfo<ProjectInfoRow> objectInfo))
        {
            // Deserialization creates instances through the public parameterless constructor.
            // Property metadata is built lazily by ProjectInfoRowPropInit, and only when the
            // serializer first asks for it.
            JsonObjectInfoValues<ProjectInfoRow> objectInfo2 = new JsonObjectInfoValues<ProjectInfoRow>
            {
                ObjectCreator = () => new ProjectInfoRow(),
                ObjectWithParameterizedConstructorCreator = null,
                PropertyMetadataInitializer = (JsonSerializerContext _) => ProjectInfoRowPropInit(options),
                ConstructorParameterMetadataInitializer = null,
                ConstructorAttributeProviderFactory = () => typeof(ProjectInfoRow).GetConstructor(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, [], null),
                SerializeHandler = ProjectInfoRowSerializeHandler
            };
            // A NumberHandling of null means the global number handling in the options applies to
            // this type.
            objectInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo2);
            objectInfo.NumberHandling = null;
        }

        // This runs in both branches, so the metadata always records this context as the resolver
        // that produced it.
        objectInfo.OriginatingResolver = this;
        return objectInfo;
    }
}
