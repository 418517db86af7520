/*
 * Builds the choices offered for a scoped export and cuts a project down to the chosen scope.
 * BuildPartidaOptions and BuildAreaOptions list the selectable itemizado rows and cubicacion
 * areas. ApplyScope turns a partida or an area into a set of itemizado ids, then copies the
 * project, keeping only those item-linked rows whose ItemId is in that set. Id sets compare
 * case-insensitively, and the hierarchy is followed through ParentId: ancestors are kept for every
 * selected row, descendants only for a selected title. A null source is treated as an empty
 * project, and a scope that resolves to no ids yields a full copy.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace MileTo;

public static class ExportScopeService
{
    /// <summary>
    /// Yields one option per itemizado row, in source order and including title rows, labelled by
    /// BuildPartidaLabel.
    /// </summary>
    public static IReadOnlyList<ExportPartidaOption> BuildPartidaOptions(ProjectFileData? source)
    {
        source ??= new ProjectFileData();
        return source.Itemizado
            .Select(row => new ExportPartidaOption(row.Id, BuildPartidaLabel(row), row.EsTitulo))
            .ToList();
    }

    /// <summary>
    /// Blank areas become "General" and the rest are trimmed. Duplicates are then merged
    /// case-insensitively, keeping the first spelling, and the result is sorted. Example: areas
    /// "Piso 1", " piso 1 " and "" give ["General", "Piso 1"].
    /// </summary>
    public static IReadOnlyList<string> BuildAreaOptions(ProjectFileData? source)
    {
        source ??= new ProjectFileData();
        return source.Cubicacion
            .Select(row => string.IsNullOrWhiteSpace(row.Area) ? "General" : row.Area.Trim())
            .Where(area => !string.IsNullOrWhiteSpace(area))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(area => area, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Any mode other than Complete or Partida is handled as an area scope. When the partida id or
    /// area matches nothing, the resolved set is empty and the whole project is copied rather than
    /// an empty export returned.
    /// </summary>
    public static ProjectFileData ApplyScope(ProjectFileData? source, ExportScopeMode mode, string? partidaId, string? area)
    {
        source ??= new ProjectFileData();
        if (mode == ExportScopeMode.Complete)
        {
            return Clone(source);
        }

        HashSet<string> selectedIds = mode == ExportScopeMode.Partida
            ? ResolvePartidaScopeIds(source, partidaId)
            : ResolveAreaScopeIds(source, area);

        if (selectedIds.Count == 0)
        {
            return Clone(source);
        }

        return Clone(source, selectedIds);
    }

    /// <summary>
    /// Copies every collection into a new list or dictionary, so the result can be edited without
    /// changing the source's collections; the rows themselves are not duplicated by this code. Null
    /// header arrays become empty arrays, and header keys are matched case-insensitively.
    /// </summary>
    private static ProjectFileData Clone(ProjectFileData source)
    {
        return new ProjectFileData
        {
            Proyecto = source.Proyecto,
            Itemizado = source.Itemizado.ToList(),
            Materiales = source.Materiales.ToList(),
            Cubicacion = source.Cubicacion.ToList(),
            Plantillas = source.Plantillas.ToList(),
            ConjuntosElectricos = source.ConjuntosElectricos.ToList(),
            CubicacionRecursos = source.CubicacionRecursos.ToList(),
            CubicacionZonaCantidades = source.CubicacionZonaCantidades.ToList(),
            CubicacionValorizaciones = source.CubicacionValorizaciones.ToList(),
            PartidaApuVinculos = source.PartidaApuVinculos.ToList(),
            QtyHeadersByItem = source.QtyHeadersByItem.ToDictionary(
                kvp => kvp.Key,
                kvp => (kvp.Value ?? Array.Empty<string>()).ToArray(),
                StringComparer.OrdinalIgnoreCase),
            Zonas = source.Zonas.ToList(),
            Mediciones = source.Mediciones.ToList(),
            Versiones = source.Versiones.ToList(),
            Apus = source.Apus.ToList(),
            OrdenesCambio = source.OrdenesCambio.ToList(),
            CubicacionSC = source.CubicacionSC.ToList(),
            CubicacionScConfig = source.CubicacionScConfig,
            ActiveVersionId = source.ActiveVersionId
        };
    }

    /// <summary>
    /// Item-linked collections are filtered to selectedIds. Project-wide ones (plantillas,
    /// conjuntos, zonas, versiones, órdenes de cambio, SC) are copied whole.
    /// </summary>
    private static ProjectFileData Clone(ProjectFileData source, HashSet<string> selectedIds)
    {
        // Itemizado rows are matched on their raw Id, whereas FilterByItemId trims the row's
        // ItemId before the lookup.
        List<ItemizadoRow> filteredItemizado = FilterItemizado(source.Itemizado, selectedIds);
        List<CubicacionRow> filteredCubicacion = FilterByItemId(source.Cubicacion, selectedIds, row => row.ItemId);
        List<ApuRow> filteredApus = FilterByItemId(source.Apus, selectedIds, row => row.ItemId);
        List<PartidaApuVinculoRow> filteredVinculos = FilterByItemId(source.PartidaApuVinculos, selectedIds, row => row.ItemId);
        List<CubicacionRecursoRow> filteredRecursos = FilterByItemId(source.CubicacionRecursos, selectedIds, row => row.ItemId);
        List<CubicacionZonaCantidadRow> filteredZonaCantidades = FilterByItemId(source.CubicacionZonaCantidades, selectedIds, row => row.ItemId);
        List<CubicacionValorizacionRow> filteredValorizaciones = FilterByItemId(source.CubicacionValorizaciones, selectedIds, row => row.ItemId);
        List<MeasurementLineRow> filteredMediciones = FilterByItemId(source.Mediciones, selectedIds, row => row.ItemId);
        Dictionary<string, string[]> filteredQtyHeaders = source.QtyHeadersByItem
            .Where(kvp => selectedIds.Contains(kvp.Key))
            .ToDictionary(
                kvp => kvp.Key,
                kvp => (kvp.Value ?? Array.Empty<string>()).ToArray(),
                StringComparer.OrdinalIgnoreCase);

        // Materials are kept when their normalized code is used by a kept cubicacion row or APU
        // resource. If nothing in scope uses a code, all materials are kept instead of none; for
        // example, a scope whose rows all have a blank Codigo exports the full material list.
        HashSet<string> usedCodes = CollectUsedMaterialCodes(filteredCubicacion, filteredApus);
        List<MaterialRow> filteredMateriales = usedCodes.Count == 0
            ? source.Materiales.ToList()
            : source.Materiales
                .Where(m => usedCodes.Contains(Normalize(m.Codigo)))
                .ToList();

        return new ProjectFileData
        {
            Proyecto = source.Proyecto,
            Itemizado = filteredItemizado,
            Materiales = filteredMateriales,
            Cubicacion = filteredCubicacion,
            Plantillas = source.Plantillas.ToList(),
            ConjuntosElectricos = source.ConjuntosElectricos.ToList(),
            CubicacionRecursos = filteredRecursos,
            CubicacionZonaCantidades = filteredZonaCantidades,
            CubicacionValorizaciones = filteredValorizaciones,
            PartidaApuVinculos = filteredVinculos,
            QtyHeadersByItem = filteredQtyHeaders,
            Zonas = source.Zonas.ToList(),
            Mediciones = filteredMediciones,
            Versiones = source.Versiones.ToList(),
            Apus = filteredApus,
            OrdenesCambio = source.OrdenesCambio.ToList(),
            CubicacionSC = source.CubicacionSC.ToList(),
            CubicacionScConfig = source.CubicacionScConfig,
            ActiveVersionId = source.ActiveVersionId
        };
    }

    private static List<ItemizadoRow> FilterItemizado(IReadOnlyList<ItemizadoRow> source, HashSet<string> selectedIds)
    {
        return source.Where(row => selectedIds.Contains(row.Id)).ToList();
    }

    private static HashSet<string> ResolvePartidaScopeIds(ProjectFileData source, string? partidaId)
    {
        // A null partidaId is compared as an empty string, and matching ignores case.
        ItemizadoRow? target = source.Itemizado.FirstOrDefault(x =>
            string.Equals(x.Id, partidaId ?? "", StringComparison.OrdinalIgnoreCase));
        if (target is null)
        {
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        // Rows with blank ids are left out, and for a duplicated id the first row wins.
        Dictionary<string, ItemizadoRow> byId = WhereItemizadoById(source)
            .GroupBy(x => x.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        // Maps each parent id to its direct children. Rows with a blank ParentId are never
        // anyone's child here.
        Dictionary<string, List<ItemizadoRow>> childrenByParent = source.Itemizado
            .Where(item => !string.IsNullOrWhiteSpace(item.ParentId))
            .GroupBy(item => item.ParentId!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.ToList(), StringComparer.OrdinalIgnoreCase);

        HashSet<string> ids = new(StringComparer.OrdinalIgnoreCase);
        AddAncestors(target, byId, ids);
        ids.Add(target.Id);

        // Only a title pulls in its subtree. Example: title "1" with children "1.1" and "1.2":
        // choosing "1" gives {1, 1.1, 1.2}, while choosing "1.1" gives {1.1, 1}.
        if (target.EsTitulo)
        {
            AddDescendants(target.Id, childrenByParent, ids);
        }

        return ids;
    }

    /// <summary>
    /// Collects the partidas that have a cubicacion row in the requested area, plus their
    /// ancestors. Unlike the partida scope, descendants are never added.
    /// </summary>
    private static HashSet<string> ResolveAreaScopeIds(ProjectFileData source, string? area)
    {
        string normalizedArea = (area ?? "").Trim();
        if (string.IsNullOrWhiteSpace(normalizedArea))
        {
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        // Blank item ids are skipped. As in BuildAreaOptions, a row with a blank area
        // matches "General" here.
        HashSet<string> directIds = source.Cubicacion
            .Where(row => string.Equals(NormalizeArea(string.IsNullOrWhiteSpace(row.Area) ? "General" : row.Area), NormalizeArea(normalizedArea), StringComparison.OrdinalIgnoreCase))
            .Select(row => row.ItemId)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // No cubicacion row is in that area, and the empty set makes ApplyScope fall back to a
        // full copy.
        if (directIds.Count == 0)
        {
            return directIds;
        }

        Dictionary<string, ItemizadoRow> byId = WhereItemizadoById(source)
            .GroupBy(x => x.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        HashSet<string> ids = new(StringComparer.OrdinalIgnoreCase);
        foreach (string partidaId in directIds)
        {
            // ItemIds with no itemizado row are dropped, so an area whose rows all point to
            // unknown items also ends up empty.
            if (!byId.TryGetValue(partidaId, out ItemizadoRow? target))
            {
                continue;
            }

            AddAncestors(target, byId, ids);
            ids.Add(target.Id);
        }

        return ids;
    }

    /// <summary>
    /// A null ItemId is treated as an empty string, and values are trimmed before the
    /// case-insensitive lookup, so " 2.1 " matches the id "2.1".
    /// </summary>
    private static List<T> FilterByItemId<T>(IEnumerable<T> source, HashSet<string> selectedIds, Func<T, string> itemIdSelector)
    {
        return source
            .Where(row => selectedIds.Contains((itemIdSelector(row) ?? "").Trim()))
            .ToList();
    }

    /// <summary>
    /// Returns the union of the non-blank codes used by cubicacion rows and by each APU's
    /// resources. Codes are normalized with Normalize so they compare with material codes the same
    /// way.
    /// </summary>
    private static HashSet<string> CollectUsedMaterialCodes(IEnumerable<CubicacionRow> cubicacion, IEnumerable<ApuRow> apus)
    {
        HashSet<string> codes = new(StringComparer.OrdinalIgnoreCase);

        foreach (CubicacionRow row in cubicacion)
        {
            if (string.IsNullOrWhiteSpace(row.Codigo))
            {
                continue;
            }

            codes.Add(Normalize(row.Codigo));
        }

        foreach (ApuRow apu in apus)
        {
            foreach (ApuRecursoRow recurso in apu.Recursos)
            {
                if (string.IsNullOrWhiteSpace(recurso.CodigoMaterial))
                {
                    continue;
                }

                codes.Add(Normalize(recurso.CodigoMaterial));
            }
        }

        return codes;
    }

    /// <summary>
    /// Walks up the ParentId links through byId, adding each parent. It stops at a root, at a
    /// parent id missing from byId, or at a parent already in ids. That last check ends cyclic
    /// chains and, in area mode, avoids walking again a chain already added for another partida.
    /// </summary>
    private static void AddAncestors(ItemizadoRow row, IReadOnlyDictionary<string, ItemizadoRow> byId, HashSet<string> ids)
    {
        ItemizadoRow current = row;
        while (!string.IsNullOrWhiteSpace(current.ParentId) &&
               byId.TryGetValue(current.ParentId, out ItemizadoRow? parent))
        {
            if (!ids.Add(parent.Id))
            {
                break;
            }

            current = parent;
        }
    }

    /// <summary>
    /// Recurses depth-first over childrenByParent. An id already in ids is not expanded again, so
    /// cycles end, and recursion depth follows tree depth.
    /// </summary>
    private static void AddDescendants(
        string parentId,
        IReadOnlyDictionary<string, List<ItemizadoRow>> childrenByParent,
        HashSet<string> ids)
    {
        if (!childrenByParent.TryGetValue(parentId, out List<ItemizadoRow>? children))
        {
            return;
        }

        foreach (ItemizadoRow child in children)
        {
            if (!ids.Add(child.Id))
            {
                continue;
            }

            AddDescendants(child.Id, childrenByParent, ids);
        }
    }

    /// <summary>
    /// Uses Item, or Id when Item is blank. Example: Item "2.1" with Descripcion " Excavación " on
    /// a non-title row gives "2.1 · Excavación"; a title row with a blank description gives "2.1 ·
    /// Sin descripción (título)".
    /// </summary>
    private static string BuildPartidaLabel(ItemizadoRow row)
    {
        string item = string.IsNullOrWhiteSpace(row.Item) ? row.Id : row.Item;
        string descripcion = string.IsNullOrWhiteSpace(row.Descripcion) ? "Sin descripción" : row.Descripcion.Trim();
        string tipo = row.EsTitulo ? " (título)" : "";
        return $"{item} · {descripcion}{tipo}";
    }

    /// <summary>
    /// Trims and upper-cases invariantly, so " ab-1" becomes "AB-1". Null becomes empty.
    /// </summary>
    private static string Normalize(string? value)
    {
        return (value ?? string.Empty).Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Applies the same rule as Normalize, here to area names before the ignore-case comparison.
    /// </summary>
    private static string NormalizeArea(string? value)
    {
        return (value ?? string.Empty).Trim().ToUpperInvariant();
    }
    /// <summary>
    /// Private extension used to build byId. It excludes rows whose Id is null, empty or
    /// whitespace.
    /// </summary>
    private static IEnumerable<ItemizadoRow> WhereItemizadoById(this ProjectFileData source)
    {
        return source.Itemizado.Where(row => !string.IsNullOrWhiteSpace(row.Id));
    }
}
