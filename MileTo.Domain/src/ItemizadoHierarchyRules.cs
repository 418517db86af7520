/*
 * Pure helpers for hierarchical itemizado ids: chapter titles use ids like "n.0" and display codes
 * like "n,0", while items get internal ids under the title id with a five-digit sequence and comma
 * display codes. NormalizeTitleId canonicalizes a chapter id. CreatePartidaRow combines
 * NextChildId and NextDisplayItemCode, each of which scans existing non-title rows for the highest
 * sequence, to build a new row. Other helpers resolve parents, match deletions and de-duplicate
 * display codes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MileTo;

/// <summary>
/// Reglas puras para el itemizado jerárquico.
/// </summary>
public static class ItemizadoHierarchyRules
{
    /// <summary>Normaliza "2,1" o "2.1" a "2.1".</summary>
    public static string NormalizeIdFromItem(string item)
        => (item ?? "").Trim().Replace(',', '.');

    /// <summary>Capítulo propuesto para nuevas partidas cuando no hay selección.</summary>
    public static string NormalizeTitleId(string id)
    {
        if (string.IsNullOrWhiteSpace(id)) return "1.0";
        // Examples: "7" gives "7.0", "7.0.3" gives "7.0", "7.2" stays "7.2", and blank gives
        // "1.0"; a single non-numeric segment is returned trimmed.
        var parts = id.Split('.', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 1 && int.TryParse(parts[0], out var n))
            return $"{n}.0";
        if (parts.Length >= 2 && parts[1] == "0")
            return parts[0] + ".0";
        return id.Trim();
    }

    /// <summary>
    /// Capítulo padre de una fila. Hijos "1.1" cuelgan de "1.0" o "1" según qué filas existan.
    /// </summary>
    public static string ParentIdOf(string? id, IReadOnlyList<ItemizadoRow>? rows = null)
    {
        // Blank ids, single-segment ids and "n.0" titles are top level and return an empty parent.
        if (string.IsNullOrWhiteSpace(id)) return "";

        var parts = id.Split('.', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length <= 1) return "";

        // For "n.k" the parent is "n.0" if such a row exists, else "n" if that exists, else "n.0"
        // by default; the lookup is case-insensitive.
        if (parts.Length == 2)
        {
            if (parts[1] == "0") return "";

            var chapter = parts[0];
            var preferred = chapter + ".0";
            if (rows != null)
            {
                if (rows.Any(r => string.Equals(r.Id, preferred, StringComparison.OrdinalIgnoreCase)))
                    return preferred;
                if (rows.Any(r => string.Equals(r.Id, chapter, StringComparison.OrdinalIgnoreCase)))
                    return chapter;
            }

            return preferred;
        }

        // Three or more segments drop the last one, e.g. "7.0.00011" gives "7.0".
        return string.Join(".", parts.Take(parts.Length - 1));
    }

    /// <summary>
    /// Una partida pertenece al capítulo eliminado si su Id es exactamente ese capítulo
    /// o empieza por ese id seguido de "." (ej. 5.1 cuando se elimina capítulo 5).
    /// No captura partidas de un capítulo con prefijo común (7.1 vs 7.10).
    /// </summary>
    public static bool MatchesRemovedId(string? itemId, string? removedId)
    {
        // Equality is case-insensitive but the prefix test is ordinal; with removed "7", "7.10"
        // matches through "7." and "70.1" does not.
        if (string.IsNullOrWhiteSpace(removedId) || string.IsNullOrWhiteSpace(itemId)) return false;
        return string.Equals(itemId, removedId, StringComparison.OrdinalIgnoreCase)
            || itemId.StartsWith(removedId + ".", StringComparison.Ordinal);
    }

    /// <summary>Siguiente id interno hijo de un capítulo, con secuencia de 5 dígitos (ej. 7.0.00011).</summary>
    public static string NextChildId(IEnumerable<ItemizadoRow> itemizado, string? parentId)
    {
        // Two id forms are counted: ids under parentId+"." use their last segment, and two-part
        // ids "n.k" of the same chapter use k when k is not 0; e.g. parent "7.0" with "7.0.00010"
        // and "7.12" gives max 12 and returns "7.0.00013".
        parentId = NormalizeTitleId(parentId);
        var szBase = parentId.Split('.', StringSplitOptions.None)[0];
        var max = 0;
        foreach (var x in itemizado.Where(i => !i.EsTitulo))
        {
            var idStr = x.Id ?? "";
            if (idStr.StartsWith(parentId + ".", StringComparison.Ordinal))
            {
                var lastPart = idStr.Split('.', StringSplitOptions.None).LastOrDefault();
                if (int.TryParse(lastPart, out var n2)) max = Math.Max(max, n2);
                continue;
            }

            var parts = idStr.Split('.', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 2 && string.Equals(parts[0], szBase, StringComparison.Ordinal)
                && int.TryParse(parts[1], out var n) && n != 0)
                max = Math.Max(max, n);
        }

        // The sequence is zero-padded to five digits and simply grows wider beyond 99999.
        return $"{parentId}.{max + 1:00000}";
    }

    /// <summary>
    /// Código Excel (col P) al insertar una partida: {capitulo},{secuencia} por valores en pantalla.
    /// Ej. capítulo 7, partida tras 7,10 → "7,11". No usa el id interno.
    /// </summary>
    public static string NextDisplayItemCode(IEnumerable<ItemizadoRow> itemizado, string? parentTitleId)
    {
        // Only the displayed Item is read, with comma or dot accepted; e.g. items "7,3" and "7.10"
        // under "7.0" yield "7,11", and a chapter with no items yields "7,1".
        parentTitleId = NormalizeTitleId(parentTitleId);
        var szBase = parentTitleId.Split('.', StringSplitOptions.None)[0];
        var max = 0;
        foreach (var x in itemizado.Where(x => !x.EsTitulo))
        {
            var raw = NormalizeIdFromItem(x.Item);
            var parts = raw.Split('.', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 2
                && string.Equals(parts[0], szBase, StringComparison.Ordinal)
                && int.TryParse(parts[1], out var n))
                max = Math.Max(max, n);
        }

        return $"{szBase},{max + 1}";
    }

    /// <summary>Si el código ya existe, añade sufijo " (2)", " (3)"… (evita duplicados Item).</summary>
    public static string NextUniqueDisplayItemCode(IEnumerable<ItemizadoRow> itemizado, string? proposedItem)
    {
        // Matching trims both sides and ignores case; a blank proposal is returned as is.
        var baseCode = (proposedItem ?? "").Trim();
        if (string.IsNullOrWhiteSpace(baseCode)) return baseCode;

        bool Exists(string code) => itemizado.Any(x =>
            string.Equals(x.Item?.Trim(), code, StringComparison.OrdinalIgnoreCase));

        if (!Exists(baseCode)) return baseCode;

        // Suffixes " (2)" through " (9999)" are tried in order, with each check scanning the whole
        // list.
        for (var n = 2; n < 10000; n++)
        {
            var candidate = $"{baseCode} ({n})";
            if (!Exists(candidate)) return candidate;
        }

        // As a last resort a dash and a GUID are appended and the result is cut to the base length
        // plus 9, at most 40 characters.
        return $"{baseCode}-{Guid.NewGuid():N}"[..Math.Min(baseCode.Length + 9, 40)];
    }

    /// <summary>
    /// Zero or negative quantities become 1.
    /// </summary>
    public static decimal NormalizePartidaQuantity(decimal cantidad)
        => cantidad <= 0 ? 1m : cantidad;

    /// <summary>
    /// Title rows carry quantity 0, level 1 and no parent, with id, Item and WBSCode built from the
    /// chapter number.
    /// </summary>
    public static ItemizadoRow CreateDefaultTitleRow(int chapterNumber = 1)
        => new()
        {
            Id = $"{chapterNumber}.0",
            Item = $"{chapterNumber},0",
            WBSCode = $"{chapterNumber}.0",
            Descripcion = "CAPÍTULO 1",
            Unidad = "GL",
            Cantidad = 0m,
            EsTitulo = true,
            NivelJerarquico = 1,
            ParentId = ""
        };

    public static ItemizadoRow CreatePartidaRow(
        IEnumerable<ItemizadoRow> itemizado,
        string? parentTitleId,
        string descripcion,
        string? unidad)
    {
        // The parent is normalized once so the internal id, display code and ParentId share one
        // chapter; WBSCode is the display code with its comma turned into a dot, e.g. "7,11"
        // becomes "7.11".
        parentTitleId = NormalizeTitleId(parentTitleId);
        var newId = NextChildId(itemizado, parentTitleId);
        var displayItem = NextDisplayItemCode(itemizado, parentTitleId);

        return new ItemizadoRow
        {
            Id = newId,
            Item = displayItem,
            WBSCode = NormalizeIdFromItem(displayItem),
            ParentId = parentTitleId,
            NivelJerarquico = 2,
            Descripcion = descripcion,
            Unidad = string.IsNullOrWhiteSpace(unidad) ? "GL" : unidad.Trim(),
            Cantidad = 1m,
            EsTitulo = false
        };
    }
}
