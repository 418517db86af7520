/*
 * Defines a licitación entry in the portfolio that LicitacionPipelineService stores, together with
 * its stages. A new entry starts as Borrador, with a Guid id written without hyphens and CreatedAt
 * set to local time.
 */
using System;

namespace MileTo;

/// <summary>
/// Without an enum converter, System.Text.Json writes these as numbers, so the explicit values must
/// not change.
/// </summary>
public enum LicitacionEstado {
    Borrador = 0,
    EnEstudio = 1,
    Postulada_Emitida = 2,
    Adjudicada = 3,
    Ejecucion = 4,
    Finalizada = 5,
    Desierta_Perdida = 6
}

public sealed class LicitacionItem {
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Correlativo { get; set; } = "";
    public string Nombre { get; set; } = "";
    public string Alcance { get; set; } = "";
    public string Empresa { get; set; } = "";
    public string Estimador { get; set; } = "";
    public DateTime FechaTope { get; set; }
    public LicitacionEstado Estado { get; set; } = LicitacionEstado.Borrador;
    public decimal MontoUf { get; set; } = 0m;
    public string? QceFilePath { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.Now;
}
