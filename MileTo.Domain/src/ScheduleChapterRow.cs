/*
 * Holds one schedule row, either a chapter or a title, with its start week, duration, share
 * percentage, predecessor, hierarchy level and parent item code; new rows start at week 1 and last
 * 4 weeks.
 */
using System;

namespace MileTo;

public sealed class ScheduleChapterRow
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public Guid PartidaId { get; set; } = Guid.Empty;
    public string ItemCode { get; set; } = "";
    public string Descripcion { get; set; } = "";
    public int SemanaInicio { get; set; } = 1;
    public int DuracionSemanas { get; set; } = 4;
    public decimal PorcentajeIncidencia { get; set; } 
    public string Predecesora { get; set; } = "";
    public string Observaciones { get; set; } = "";
    public bool EsTitulo { get; set; }
    public int NivelJerarquico { get; set; } = 1;
    public string ParentItemCode { get; set; } = "";
}
