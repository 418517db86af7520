using System.Collections.Generic;

namespace MileTo.Wpf.Features.Itemizado;

/// <summary>
/// Coordina el estado de colapso de los títulos del itemizado y la recalculación de la jerarquía recursiva.
/// </summary>
public static class ItemizadoCollapseCoordinator
{
    /// <summary>
    /// Alterna el estado de expandido/contraído de un título e invoca la actualización jerárquica.
    /// </summary>
    public static void ToggleChapter(ItemizadoRowVm? chapterRow, IReadOnlyList<ItemizadoRowVm> allRows)
    {
        if (chapterRow is null || !chapterRow.EsTitulo)
        {
            return;
        }

        chapterRow.IsCollapsed = !chapterRow.IsCollapsed;
        UpdateHierarchy(allRows);
    }

    /// <summary>
    /// Colapsa todos los títulos registrados en el itemizado e invoca la actualización jerárquica.
    /// </summary>
    public static void CollapseAll(IReadOnlyList<ItemizadoRowVm> allRows)
    {
        for (var i = 0; i < allRows.Count; i++)
        {
            var row = allRows[i];
            if (row.EsTitulo)
            {
                row.IsCollapsed = true;
            }
        }

        UpdateHierarchy(allRows);
    }

    /// <summary>
    /// Expande todos los títulos registrados en el itemizado e invoca la actualización jerárquica.
    /// </summary>
    public static void ExpandAll(IReadOnlyList<ItemizadoRowVm> allRows)
    {
        for (var i = 0; i < allRows.Count; i++)
        {
            var row = allRows[i];
            if (row.EsTitulo)
            {
                row.IsCollapsed = false;
            }
        }

        UpdateHierarchy(allRows);
    }

    /// <summary>
    /// Recalcula la ocultación de filas por jerarquía de padres contraídos y el conteo de partidas/ejecutadas
    /// por título utilizando una pila secuencial.
    /// </summary>
    public static void UpdateHierarchy(IReadOnlyList<ItemizadoRowVm> allRows)
    {
        var parentStack = new Stack<ItemizadoRowVm>();

        for (var i = 0; i < allRows.Count; i++)
        {
            var row = allRows[i];
            if (row.EsTitulo)
            {
                // Desapilar títulos de nivel mayor o igual al actual (nuevo título encontrado al inicio de un bloque)
                while (parentStack.Count > 0 && parentStack.Peek().WbsLevel >= row.WbsLevel)
                {
                    parentStack.Pop();
                }

                // Una fila es ocultada si algún título ancestro está contraído (pila no vacía)
                row.IsHiddenByParentCollapse = parentStack.Count > 0;

                // Empujar el título a la pila solo si se encuentra contraído para ocultar sus hijos recursivos
                if (row.IsCollapsed)
                {
                    parentStack.Push(row);
                }

                // Calcular estadísticas resumen de este capítulo/título de forma interna siguiendo jerarquía WBS inferior
                var totalLeaf = 0;
                var completedLeaf = 0;
                for (var j = i + 1; j < allRows.Count; j++)
                {
                    var child = allRows[j];
                    // The count stops at the next title of the same or a higher level; deeper
                    // subtitles are passed over and their partidas are counted too.
                    if (child.EsTitulo && child.WbsLevel <= row.WbsLevel) break;

                    if (!child.EsTitulo)
                    {
                        totalLeaf++;
                        // A leaf counts as done through either completion state or a status of
                        // "ok".
                        if (child.CompletionState == PartidaCompletionState.Completed || child.StatusKind == "ok")
                            completedLeaf++;
                    }
                }
                row.SetChapterStats(totalLeaf, completedLeaf);
            }
            else
            {
                // Fila regular (partida) — ocultada si está bajo un padre colapsado
                row.IsHiddenByParentCollapse = parentStack.Count > 0;
            }
        }
    }
}
