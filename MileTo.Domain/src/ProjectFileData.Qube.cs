/*
 * Declares the payload of a project file and a source-generated System.Text.Json context for it,
 * so ProjectFileData can be serialized without runtime reflection and written compactly on one
 * line. The object holds header fields (format tag, version, application and export time), user,
 * company and currency settings, single rows for the project and its main sections, and lists of
 * detail rows.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MileTo;

[JsonSourceGenerationOptions(WriteIndented = false)]
[JsonSerializable(typeof(ProjectFileData))]
public sealed partial class ProjectFileDataJsonContext : JsonSerializerContext
{
}

/// <summary>
/// Representa el contenido del archivo .qube con la base de datos de la partida.
/// </summary>
public sealed class ProjectFileData
{
    public string Format { get; set; } = "qube";

    /// <summary>
    /// If a JSON file lacks this property the default remains, so such a file reads as version 29.
    /// </summary>
    public int FormatVersion { get; set; } = 29;

    public string AppName { get; set; } = "QubiCost";

    public string AppVersion { get; set; } = AppVersionInfo.DisplayVersion;

    /// <summary>
    /// Captured in local time when the object is constructed, not when it is serialized;
    /// deserialization overwrites it with the stored value.
    /// </summary>
    public DateTime ExportedAt { get; set; } = DateTime.Now;

    public string? PartidaNombreOriginal { get; set; }

    public string? Usuario { get; set; }

    public string? UserId { get; set; }

    public string? Empresa { get; set; }
    public string? CompanyId { get; set; }

    public string? Moneda { get; set; }
    public string? CurrencyId { get; set; }
    public string? SimboloMoneda { get; set; }
    public string? FormatoNumerico { get; set; }
    public string? NormaElectrica { get; set; }
    public string? CuadroCargaMetodoDistribucion { get; set; }
    public string? CuadroCargaFormatoGeneral { get; set; }

    /// <summary>
    /// Row properties start as new instances, so a fresh export writes objects rather than null.
    /// </summary>
    public ProjectRow Proyecto { get; set; } = new();

    public List<CuadroCargaSCRow> CuadroCargaSC { get; set; } = new();
    public List<FlexibleMapSC> FlexibleMapSC { get; set; } = new();

    public SgcRow Sgc { get; set; } = new();

    public CubicacionRow Cubicacion { get; set; } = new();

    public List<CubicacionRecursoRow> CubicacionRecurso { get; set; } = new();

    public List<CubicacionCellCommentRow> CubicacionCellComments { get; set; } = new();

    public List<CubicacionZonaCantidadRow> CubicacionZonaCantidades { get; set; } = new();

    public List<CubicacionValorizacionRow> CubicacionValorizacion { get; set; } = new();

    public ValorizacionProyectoRow ValorizacionProyecto { get; set; } = new();

    public List<EstadoPagoMesRow> EstadoPagoMes { get; set; } = new();

    public List<EppSeccionRow> EppSeccion { get; set; } = new();

    public List<EppItemRow> EppItems { get; set; } = new();
    public List<GastoOperacionalRow> GastoOperacional { get; set; } = new();
    public List<GastoOperacionalItemRow> GastoOperacionalItems { get; set; } = new();

    /// <summary>
    /// Like every list here, this starts empty, so a fresh export writes [] instead of null.
    /// </summary>
    public List<ConjuntoRecursoRow> ConjuntoRecurso { get; set; } = new();
}
