namespace MileTo;

/// <summary>Celda editable del grid Items (indexado por fila, no por id de partida).</summary>
public sealed record ItemizadoEditableCell(string Id, string Item, string Descripcion, string Unidad, decimal Cantidad);
