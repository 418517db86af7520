/*
 * Defines the quote status lifecycle and turns one schedule chapter row into a single
 * comma-separated line whose nine fields follow the Headers order. Text fields pass through the
 * caller's escape function, and numbers are written in invariant culture.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MileTo;

/// <summary>Document-control lifecycle for a quote.</summary>
public enum QuoteStatus
{
    Draft,
    Sent,
    UnderReview,
    Awarded,
    Rejected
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
    /// The field order here must stay in step with Headers, or values land under the wrong column.
    /// </summary>
    public static string ToLine(ScheduleChapterRow r, Func<string, string> escape)
    {
        // Invariant culture keeps a period as the decimal separator, so a value like 2.5 cannot
        // become "2,5" and split into two columns.
        var inv = CultureInfo.InvariantCulture;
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
