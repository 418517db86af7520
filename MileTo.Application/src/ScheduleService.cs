using System;
using System.Collections.Generic;
using System.Linq;

namespace MileTo;

/// <summary>
/// Control de Plazos basado en el Itemizado: identifica automáticamente los Capítulos
/// y distribuye sus partidas en semanas consecutivas (S1..Sn) para el Gantt.
/// </summary>
public sealed class ScheduleService
{
    /// <summary>
    /// Genera la secuencia de semanas del Gantt a partir del Itemizado actual.
    /// Un Capítulo es una fila título, de nivel 1 o con código sin punto.
    /// 
    /// Distribución:
    /// - Cada Capítulo inicia en una semana proporcional a su posición (hasta el 65% del plazo) y dura cerca del 40% del plazo.
    /// - La predecesora de un Capítulo es el Capítulo anterior.
    /// - Las partidas hijas se escalonan dentro de la duración de su Capítulo; su predecesora es la partida anterior.
    /// - Al final, cada Capítulo abarca exactamente las semanas de sus partidas.
    /// 
    /// Retorna la lista completa de filas Capítulo + Partida.
    /// </summary>
    public static List<ScheduleChapterRow> GenerateFromItemizado(
        IEnumerable<ItemizadoRow> itemizado,
        int totalWeeks = 24)
    {
        // A null itemizado is treated the same as an empty one, so the result is an empty list
        // rather than an exception.
        var items = itemizado?.ToList() ?? new List<ItemizadoRow>();
        if (items.Count == 0)
        {
            return new List<ScheduleChapterRow>();
        }

        // The plan is at least 4 weeks. This keeps the clamps below (totalWeeks - 2, and minimum
        // durations of 2) inside the plan.
        totalWeeks = Math.Max(4, totalWeeks);
        var result = new List<ScheduleChapterRow>();

        // 1. Identificar Capítulos: títulos, nivel 1 o código sin punto
        var chapterIndices = new List<int>();
        for (int i = 0; i < items.Count; i++)
        {
            var it = items[i];
            // Any one of the three tests makes the row a chapter header. A blank Item alone does
            // not.
            bool isChapterHeader =
                it.EsTitulo
                || it.NivelJerarquico == 1
                || (!string.IsNullOrWhiteSpace(it.Item) && !it.Item.Contains('.'));

            if (isChapterHeader)
            {
                chapterIndices.Add(i);
            }
        }

        // If no row qualifies as a header, the first row becomes the only chapter and every later
        // row is one of its partidas.
        if (chapterIndices.Count == 0)
        {
            chapterIndices.Add(0);
        }

        var totalChapters = Math.Max(1, chapterIndices.Count);
        for (int chIdx = 0; chIdx < chapterIndices.Count; chIdx++)
        {
            var startIdx = chapterIndices[chIdx];
            // A chapter owns the rows from its header up to the next header, not including it. The
            // last chapter runs to the end of the list.
            var endIdx = (chIdx + 1 < chapterIndices.Count) ? chapterIndices[chIdx + 1] : items.Count;

            var header = items[startIdx];
            var chapterCode = !string.IsNullOrWhiteSpace(header.Item) ? header.Item.Trim() : $"{chIdx + 1},0";
            // This is the chapter number used to build child codes. "3,0" gives "3", "3.1" gives
            // "3", and "7" stays "7".
            var chapterNum = chapterCode.Contains(',') ? chapterCode.Split(',')[0].Trim() : (chapterCode.Contains('.') ? chapterCode.Split('.')[0].Trim() : chapterCode.Trim());

            // 2. Semana de inicio proporcional a la posición del capítulo (hasta el 65% del plazo)
            // y duración cercana al 40% del plazo
            double progress = (totalChapters > 1) ? (double)chIdx / (totalChapters - 1) : 0.0;
            // Example with 24 weeks and 4 chapters: the last chapter has progress 1, so baseWeek
            // is 1 + round(15.6) = 17. The first chapter starts at week 1.
            var baseWeek = 1 + (int)Math.Round(progress * (totalWeeks * 0.65), MidpointRounding.AwayFromZero);
            if (baseWeek > totalWeeks - 2)
            {
                baseWeek = Math.Max(1, totalWeeks - 2);
            }

            // Example with 24 weeks: the duration is round(9.6) = 10. A chapter starting at week
            // 17 would end past week 24, so its duration is cut to 24 - 17 + 1 = 8.
            var chapterDuration = Math.Max(2, (int)Math.Round(totalWeeks * 0.40, MidpointRounding.AwayFromZero));
            if (baseWeek + chapterDuration - 1 > totalWeeks)
            {
                chapterDuration = Math.Max(2, totalWeeks - baseWeek + 1);
            }

            // The predecessor is the code of the previous chapter row. The first chapter gets an
            // empty predecessor.
            var chapterPred = (chIdx > 0 && result.Any(x => x.EsTitulo)) ? result.Last(x => x.EsTitulo).ItemCode : "";

            var chapterRow = new ScheduleChapterRow
            {
                Id = Guid.NewGuid().ToString("N"),
                PartidaId = header.PartidaId,
                ItemCode = chapterCode,
                Descripcion = string.IsNullOrWhiteSpace(header.Descripcion) ? $"Capítulo {chIdx + 1}" : header.Descripcion.Trim(),
                SemanaInicio = baseWeek,
                DuracionSemanas = chapterDuration,
                Predecesora = chapterPred,
                PorcentajeIncidencia = 0m,
                EsTitulo = true,
                NivelJerarquico = 1,
                ParentItemCode = ""
            };
            result.Add(chapterRow);

            // 3. Distribuir las partidas hijas dentro del propio Capítulo
            var subItemsCount = endIdx - startIdx - 1;
            var subRows = new List<ScheduleChapterRow>();

            for (int subIdx = startIdx + 1; subIdx < endIdx; subIdx++)
            {
                var sub = items[subIdx];
                var localIdx = subIdx - startIdx;

                // Si el código ya viene como x.y se respeta; si no, se genera {capítulo}.{n}
                string subCode;
                if (!string.IsNullOrWhiteSpace(sub.Item) && sub.Item.Contains('.'))
                {
                    subCode = sub.Item.Trim();
                }
                else
                {
                    subCode = $"{chapterNum}.{localIdx}";
                }

                // Offsets are spread evenly over 0..chapterDuration-2. With a duration of 10 and 5
                // partidas they are 0, 2, 4, 6 and 8. This Math.Round uses the default midpoint
                // rounding (to even), unlike the AwayFromZero used above.
                var subOffset = (subItemsCount > 1)
                    ? (int)Math.Round((double)(localIdx - 1) / (subItemsCount - 1) * Math.Max(0, chapterDuration - 2))
                    : 0;

                // No partida starts later than the second-to-last week.
                var subStart = Math.Min(totalWeeks - 1, baseWeek + subOffset);
                // The length is about 60% of the chapter but never runs past the chapter's own
                // span. With a duration of 10 the cap is 6, and at offset 8 the length is 2.
                var subDur = Math.Max(1, Math.Min(chapterDuration - subOffset, (int)Math.Ceiling(chapterDuration * 0.6)));

                if (subStart + subDur - 1 > totalWeeks)
                {
                    subDur = Math.Max(1, totalWeeks - subStart + 1);
                }

                var subPred = subRows.Count > 0 ? subRows[^1].ItemCode : "";

                var subRow = new ScheduleChapterRow
                {
                    Id = Guid.NewGuid().ToString("N"),
                    PartidaId = sub.PartidaId,
                    ItemCode = subCode,
                    Descripcion = string.IsNullOrWhiteSpace(sub.Descripcion) ? $"Partida {localIdx}" : sub.Descripcion.Trim(),
                    SemanaInicio = subStart,
                    DuracionSemanas = subDur,
                    Predecesora = subPred,
                    PorcentajeIncidencia = Math.Round(100m / (items.Count - chapterIndices.Count), 2),
                    EsTitulo = false,
                    NivelJerarquico = 2,
                    ParentItemCode = chapterCode
                };
                subRows.Add(subRow);
                result.Add(subRow);
            }

            // 4. Ajustar las semanas del capítulo padre para abarcar exactamente sus partidas
            if (subRows.Count > 0)
            {
                // This overwrites the proportional start and duration set earlier. The chapter bar
                // ends up covering exactly its partidas. A chapter without partidas keeps its
                // computed values.
                var minStart = subRows.Min(r => r.SemanaInicio);
                var maxEnd = subRows.Max(r => r.SemanaInicio + r.DuracionSemanas - 1);
                chapterRow.SemanaInicio = minStart;
                chapterRow.DuracionSemanas = Math.Max(1, maxEnd - minStart + 1);
            }
        }

        return result;
    }

    /// <summary>
    /// Cronograma genérico de referencia;
    /// Estructura en 6 capítulos principales de instalaciones eléctricas.
    /// </summary>
    public static List<ScheduleChapterRow> GetDefaultElectricalSchedule(int totalWeeks = 24)
    {
        // The fixed starts below (up to week 6) and the final 4-week chapter assume a plan of at
        // least 12 weeks.
        totalWeeks = Math.Max(12, totalWeeks);
        const int chaptersCount = 6;
        var rows = new List<ScheduleChapterRow>(chaptersCount)
        {
            new()
            {
                // With 24 weeks the chapters start at weeks 1, 2, 6, 12, 15 and 21 and last 4, 8,
                // 8, 6, 6 and 4 weeks. The last one ends exactly at week 24. Incidences add up to
                // 100.
                ItemCode = "1,0",
                Descripcion = "Obras Preliminares y Malla a Tierra",
                SemanaInicio = 1,
                DuracionSemanas = Math.Max(2, totalWeeks / 6),
                PorcentajeIncidencia = 8m,
                EsTitulo = true,
                NivelJerarquico = 1
            },
            new()
            {
                ItemCode = "2,0",
                Descripcion = "Canalizaciones Subterráneas y Losas",
                SemanaInicio = 2,
                DuracionSemanas = Math.Max(4, totalWeeks / 3),
                Predecesora = "1,0",
                PorcentajeIncidencia = 22m,
                EsTitulo = true,
                NivelJerarquico = 1
            },
            new()
            {
                ItemCode = "3,0",
                Descripcion = "Alambrado y Circuitos de Fuerza/Alumbrado",
                SemanaInicio = Math.Max(3, totalWeeks / 4),
                DuracionSemanas = Math.Max(4, totalWeeks / 3),
                Predecesora = "2,0",
                PorcentajeIncidencia = 25m,
                EsTitulo = true,
                NivelJerarquico = 1
            },
            new()
            {
                ItemCode = "4,0",
                Descripcion = "Montaje de Tableros y Alimentadores",
                SemanaInicio = Math.Max(4, totalWeeks / 2),
                DuracionSemanas = Math.Max(3, totalWeeks / 4),
                Predecesora = "3,0",
                PorcentajeIncidencia = 20m,
                EsTitulo = true,
                NivelJerarquico = 1
            },
            new()
            {
                ItemCode = "5,0",
                Descripcion = "Instalación de Artefactos y Luminarias",
                SemanaInicio = Math.Max(5, (int)(totalWeeks * 0.65)),
                DuracionSemanas = Math.Max(3, totalWeeks / 4),
                Predecesora = "4,0",
                PorcentajeIncidencia = 15m,
                EsTitulo = true,
                NivelJerarquico = 1
            },
            new()
            {
                ItemCode = "6,0",
                Descripcion = "Pruebas, Mediciones y Tramitación SEC (TE-1)",
                SemanaInicio = Math.Max(6, totalWeeks - 3),
                DuracionSemanas = 4,
                Predecesora = "5,0",
                PorcentajeIncidencia = 10m,
                EsTitulo = true,
                NivelJerarquico = 1
            }
        };

        return rows;
    }
}
