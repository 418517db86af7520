/*
 * Holds a partida's workflow state, responsible person, change time and note; new rows start in
 * Borrador.
 */
using System;

namespace MileTo;

public sealed class PartidaWorkflowRow
{
    public string ItemId { get; set; } = "";
    public string Estado { get; set; } = "Borrador";
    public string Responsable { get; set; } = "";
    public DateTime FechaCambio { get; set; } = AppClock.Now;
    public string Nota { get; set; } = "";
}
