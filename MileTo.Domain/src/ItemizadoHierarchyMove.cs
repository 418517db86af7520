/*
 * Reorders itemizado rows in place for up/down moves. Move dispatches on EsTitulo: a title moves
 * together with its block, meaning every following non-title row up to the next title as found by
 * GetTitleBlockEnd. A non-title row only swaps with an adjacent non-title row that
 * ItemizadoHierarchyRules.ParentIdOf assigns to the same parent. Each result carries the row's new
 * index, or the unchanged index when nothing moves, and an empty string array.
 */
using System;
using System.Collections.Generic;

namespace MileTo;

/// <summary>
/// Mueve filas del itemizado respetando jerarquía: títulos como bloques y partidas dentro del mismo capítulo.
/// </summary>
public static class ItemizadoHierarchyMove
{
    /// <param name="items">Lista editable (se reordena en sitio).</param>
    /// <param name="index">Índice de la fila a mover.</param>
    /// <param name="direction">-1 = arriba, +1 = abajo.</param>
    public static ItemizadoMutationResult Move(List<ItemizadoRow> items, int index, int direction)
    {
        // Invalid input or a zero direction leaves the list untouched and echoes the index.
        if (items == null || items.Count == 0 || index < 0 || index >= items.Count)
            return new ItemizadoMutationResult(index, Array.Empty<string>());

        if (direction == 0)
            return new ItemizadoMutationResult(index, Array.Empty<string>());

        return items[index].EsTitulo
            ? MoveTitleBlock(items, index, direction)
            : MovePartidaWithinChapter(items, index, direction);
    }

    /// <summary>Longitud del capítulo (título + filas hijas hasta el siguiente título).</summary>
    public static int GetTitleBlockLength(IReadOnlyList<ItemizadoRow> items, int titleIndex)
    {
        // For a non-title index the end equals the index, so the length is 1.
        var end = GetTitleBlockEnd(items, titleIndex);
        return end - titleIndex + 1;
    }

    public static int GetTitleBlockEnd(IReadOnlyList<ItemizadoRow> items, int titleIndex)
    {
        // An out-of-range index or a non-title row returns the index itself.
        if (titleIndex < 0 || titleIndex >= items.Count || !items[titleIndex].EsTitulo)
            return titleIndex;

        var end = titleIndex;
        // E.g. rows [T1, a, b, T2] with titleIndex 0 end at 2.
        for (var i = titleIndex + 1; i < items.Count; i++)
        {
            if (items[i].EsTitulo) break;
            end = i;
        }

        return end;
    }

    private static ItemizadoMutationResult MoveTitleBlock(List<ItemizadoRow> items, int titleIndex, int direction)
    {
        var blockEnd = GetTitleBlockEnd(items, titleIndex);
        var blockLength = blockEnd - titleIndex + 1;

        if (direction < 0)
        {
            if (titleIndex == 0)
                return new ItemizadoMutationResult(titleIndex, Array.Empty<string>());

            // Moving up places the block before the previous title, or at position 0 when no title
            // precedes it; e.g. [T1, a, T2, b] moving T2 gives [T2, b, T1, a] and returns 0.
            var prevTitle = FindPreviousTitleIndex(items, titleIndex - 1);
            var insertAt = prevTitle >= 0 ? prevTitle : 0;

            var block = items.GetRange(titleIndex, blockLength);
            items.RemoveRange(titleIndex, blockLength);
            items.InsertRange(insertAt, block);

            return new ItemizadoMutationResult(insertAt, Array.Empty<string>());
        }

        // The last block cannot move down.
        if (blockEnd >= items.Count - 1)
            return new ItemizadoMutationResult(titleIndex, Array.Empty<string>());

        var nextTitle = FindNextTitleIndex(items, blockEnd + 1);
        if (nextTitle < 0)
            return new ItemizadoMutationResult(titleIndex, Array.Empty<string>());

        var nextBlockEnd = GetTitleBlockEnd(items, nextTitle);
        var nextBlockLength = nextBlockEnd - nextTitle + 1;

        var currentBlock = items.GetRange(titleIndex, blockLength);
        var swappedBlock = items.GetRange(nextTitle, nextBlockLength);

        // The later block is removed first so titleIndex still points at the current block; e.g.
        // [T1, a, T2, b, c] moving T1 down gives [T2, b, c, T1, a] and returns 3.
        items.RemoveRange(nextTitle, nextBlockLength);
        items.RemoveRange(titleIndex, blockLength);

        items.InsertRange(titleIndex, swappedBlock);
        items.InsertRange(titleIndex + swappedBlock.Count, currentBlock);

        return new ItemizadoMutationResult(titleIndex + swappedBlock.Count, Array.Empty<string>());
    }

    private static ItemizadoMutationResult MovePartidaWithinChapter(List<ItemizadoRow> items, int index, int direction)
    {
        // Only the sign of direction matters, so a row moves one position at a time.
        var otherIndex = index + Math.Sign(direction);
        if (otherIndex < 0 || otherIndex >= items.Count)
            return new ItemizadoMutationResult(index, Array.Empty<string>());

        var current = items[index];
        var other = items[otherIndex];

        // A row never crosses a title row.
        if (other.EsTitulo)
            return new ItemizadoMutationResult(index, Array.Empty<string>());

        // Parents are resolved against the whole list, so "n.1" may belong to "n.0" or to "n"
        // depending on which rows exist.
        var currentParent = ItemizadoHierarchyRules.ParentIdOf(current.Id, items);
        var otherParent = ItemizadoHierarchyRules.ParentIdOf(other.Id, items);

        if (!string.Equals(currentParent, otherParent, StringComparison.OrdinalIgnoreCase))
            return new ItemizadoMutationResult(index, Array.Empty<string>());

        (items[index], items[otherIndex]) = (items[otherIndex], items[index]);

        return new ItemizadoMutationResult(otherIndex, Array.Empty<string>());
    }

    private static int FindPreviousTitleIndex(IReadOnlyList<ItemizadoRow> items, int fromIndex)
    {
        for (var i = fromIndex; i >= 0; i--)
            if (items[i].EsTitulo) return i;
        return -1;
    }

    private static int FindNextTitleIndex(IReadOnlyList<ItemizadoRow> items, int fromIndex)
    {
        for (var i = fromIndex; i < items.Count; i++)
            if (items[i].EsTitulo) return i;
        return -1;
    }
}
