using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MileTo;

public sealed class ScheduleChapterRow
{
    public string Id { get; set; } = "";
    /// <summary>Catalog FK; <c>Guid.Empty</c> = not linked.</summary>
    public Guid PartidaId { get; set; }
    /// <summary>
    /// New rows start with the code "D01" and not an empty string.
    /// </summary>
    public string ItemCode { get; set; } = "D01";
    /// <summary>Work-item title (Schedule col "Work Item").</summary>
    public string Descripcion { get; set; } = "";
    /// <summary>
    /// Inicio <b>en semanas</b>, relativo al <b>inicio de obra</b>; no es calendario absoluto. Mínimo 1.
    /// </summary>
    public int SemanaInicio { get; set; } = 1;
    /// <summary>Duración en semanas (mín. 1).</summary>
    public int DuracionSemanas { get; set; } = 1;
    /// <summary>Enlace opcional a un <c>ItemCode</c> previo.</summary>
    public string Predecesora { get; set; } = "";
    /// <summary>
    /// Peso de esta linea dentro de su titulo (<c>ParentItemCode</c>): %0–100, sobre el monto del grupo (no sobre el
    /// proyecto entero).
    /// </summary>
    public decimal PorcentajeIncidencia { get; set; }
    public string Observaciones { get; set; } = "";
    /// <summary>True si la fila es un título de sección (UBICACIÓN/SISTEMA PRIMARIO/etc.).</summary>
    public bool EsTitulo { get; set; }
    /// <summary>
    /// Profundidad jerárquica: 0 = sección raíz, 1 = hijo inmediato, 2 = nieto, ...
    /// </summary>
    public int NivelJerarquico { get; set; }
    /// <summary>
    /// Referencia opcional al <c>ItemCode</c> del padre directo. Cadena vacía = item raíz.
    /// </summary>
    public string ParentItemCode { get; set; } = "";
}

/// <summary>Métrica Sistema Circuito: sección de conductor (catálogo) + mm² de copper requerido (usuario).</summary>
public sealed class SeccionesConductorSC
{
    public string Seccion { get; set; } = "";
    public decimal Mm2 { get; set; }
}

/// <summary>Document-control lifecycle for a quote.</summary>
public enum QuoteStatus
{
    Draft,
    Sent,
    UnderReview,
    Awarded,
    Rejected
}

[JsonSourceGenerationOptions(WriteIndented = false)]
[JsonSerializable(typeof(ProjectFileData))]
public sealed partial class ProjectFileDataJsonContext : JsonSerializerContext
{
}

/// <summary>Field names match typical tormetorPARTIDAS schedule exports (velreNia).</summary>
internal static class ScheduleChapterRowTormetorCsv
{
    /// <summary>CSV / TormetorMax `parsedScheduleChaptersToRows` — no <c>Proveedor</c> column (was confused with OfertaID).</summary>
    public static string[] Headers { get; } =
    {
        "ID", "PartidaID", "ItemCode", "Descripcion", "SemanaInicio", "DuracionSemanas",
        "Predecesora", "PorcentajeIncidencia", "Observaciones"
    };

    /// <summary>
    /// Only the string fields go through escape, so the caller supplies the quoting rule used for
    /// commas and quotes.
    /// </summary>
    public static string ToLine(ScheduleChapterRow r, Func<string, string> escape)
    {
        // Invariant culture keeps the decimal point as '.' in every locale; with a comma culture,
        // 12.5 would come out as "12,5" and add an extra CSV column.
        var inv = CultureInfo.InvariantCulture;
        // Fields are joined in the same order as Headers, so adding, removing or reordering a
        // column here means changing Headers the same way; no header check is done when lines are
        // written.
        return string.Join(",", new[]
        {
            escape(r.Id),
            r.PartidaId.ToString(),
            escape(r.ItemCode),
            escape(r.Descripcion),
            r.SemanaInicio.ToString(inv),
            r.DuracionSemanas.ToString(inv),
            escape(r.Predecesora),
            r.PorcentajeIncidencia.ToString("G29", inv),
            escape(r.Observaciones)
        });
    }
}
