using MileTo;

namespace MileTo;

/// <summary>
/// Works out how far each budget item has been distributed into the takeoff rows.
/// </summary>
public interface IPartidaCompletionService
{
    /// <summary>
    /// Calcula el estado individual y el resumen agregado de completitud.
    /// </summary>
    PartidaCompletionSummary Build(IEnumerable<ItemizadoRow> itemizado, IEnumerable<CubicacionRow> cubicacion);

    /// <summary>
    /// Obtiene el estado de una partida específica.
    /// </summary>
    PartidaCompletionState GetPartidaState(string itemId, IEnumerable<CubicacionRow> cubicacion);

    /// <summary>
    /// Obtiene el icono visual correspondiente a la completitud de la partida.
    /// </summary>
    string GetIcon(PartidaCompletionState state);

    /// <summary>
    /// Obtiene el texto descriptivo para mostrar como tooltip o estado en la interfaz.
    /// </summary>
    string GetTooltip(PartidaCompletionState state);

    /// <summary>
    /// Obtiene el porcentaje de cantidades ya distribuidas para una línea itemizada.
    /// </summary>
    decimal GetLineCompletionPct(string itemId, IEnumerable<CubicacionRow> cubicacion);
}
