using System;

namespace MileTo.Wpf.Features.ManoDeObra;

/// <summary>Partida para Proyección por partidas. Cantidades = una cantidad por tipo de cargo directo.</summary>
public sealed class MoProjectionTaskVm
{
    public string Id { get; init; } = "";
    public string Nombre { get; set; } = "";
    /// <summary>
    /// The array position matches the position of the directo cargo, so both lists must keep the
    /// same order.
    /// </summary>
    public int[] Cantidades { get; set; } = Array.Empty<int>();
}
