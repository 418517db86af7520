namespace MileTo;

/// <summary>
/// Fila del ítem desagregado ya lista para el árbol: lleva la fila
/// original y, cuando el sub-ítem no tiene glosa propia, la descripción <b>del
/// ítem padre</b> (autodescripción). <see cref="Nivel"/> es la profundidad del sub-ítem.
/// </summary>
public sealed record ItemizadoTreeRow(ItemizadoRow Source, string DisplayDescription, int Nivel);
