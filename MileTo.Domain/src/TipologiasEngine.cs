/*
 * Turns a building's apartment typologies into a per-typology summary and a consolidated material
 * takeoff. Both computations first total each typology's apartments from the floor distribution,
 * clamping negative counts to zero. Consolidation multiplies each item's per-apartment quantity by
 * that total and merges items across typologies under a case-insensitive key. Row generation runs
 * the consolidation, links each material to an itemizado row and converts its CLP costs to UF,
 * keeping no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MileTo;

public static class TipologiasEngine
{
    /// <summary>
    /// Yields one entry per typology in input order, even one missing from the distribution, whose
    /// count stays 0; null data or an empty typology list gives an empty list.
    /// </summary>
    public static List<TipologiaResumenDto> CalcularResumenTipologias(TipologiasEdificioData data)
    {
        var result = new List<TipologiaResumenDto>();
        if (data?.Tipologias == null || data.Tipologias.Count == 0) return result;

        // Create a dictionary of total deptos per typology
        var countMap = (data.Distribucion ?? new List<TipologiaDistribucionPiso>())
            .GroupBy(d => d.TipologiaId)
            .ToDictionary(g => g.Key, g => g.Sum(x => Math.Max(0, x.CantidadDeptos)));

        foreach (var tip in data.Tipologias)
        {
            countMap.TryGetValue(tip.Id, out int totalDeptos);

            result.Add(new TipologiaResumenDto
            {
                TipologiaId = tip.Id,
                Codigo = tip.Codigo,
                Nombre = tip.Nombre,
                SuperficieM2 = tip.SuperficieM2,
                CantidadDeptosTotal = totalDeptos,
                TotalRecursosDistintos = tip.Items?.Count ?? 0
            });
        }

        return result;
    }

    /// <summary>
    /// Example: an item needing 2 units per apartment in a typology spread over floors with 3 and 4
    /// apartments adds 14; the same code in another typology at 1 unit across 5 apartments raises
    /// the total to 19.
    /// </summary>
    public static List<MaterialConsolidadoTipologiaDto> CalcularConsolidadoMateriales(TipologiasEdificioData data)
    {
        var consolidated = new Dictionary<string, MaterialConsolidadoTipologiaDto>(StringComparer.OrdinalIgnoreCase);
        if (data?.Tipologias == null || data.Tipologias.Count == 0) return consolidated.Values.ToList();

        // Create a dictionary of total deptos per typology
        var countMap = (data.Distribucion ?? new List<TipologiaDistribucionPiso>())
            .GroupBy(d => d.TipologiaId)
            .ToDictionary(g => g.Key, g => g.Sum(x => Math.Max(0, x.CantidadDeptos)));

        foreach (var tip in data.Tipologias)
        {
            // Typologies whose clamped apartment total is zero contribute nothing.
            if (!countMap.TryGetValue(tip.Id, out int totalDeptos) || totalDeptos <= 0) continue;
            if (tip.Items == null) continue;

            foreach (var item in tip.Items)
            {
                if (item.CantidadPorDepto <= 0) continue;

                // Key for consolidation: prefer Codigo, fallback to Descripcion
                var key = !string.IsNullOrWhiteSpace(item.Codigo) ? item.Codigo.Trim() : item.Descripcion.Trim();
                // The key is the trimmed code, or the trimmed description when the code is blank;
                // an item with neither is skipped.
                if (string.IsNullOrWhiteSpace(key)) continue;

                decimal totalQty = item.CantidadPorDepto * totalDeptos;

                // The first item seen under a key fixes the row's code, description, unit and
                // category; later items only add quantity and fill gaps.
                if (!consolidated.TryGetValue(key, out var existing))
                {
                    existing = new MaterialConsolidadoTipologiaDto
                    {
                        Codigo = item.Codigo,
                        Descripcion = item.Descripcion,
                        Unidad = item.Unidad,
                        Categoria = item.Categoria,
                        PartidaCodigo = item.PartidaCodigo,
                        CantidadTotal = totalQty,
                        MatClp = item.MatClp,
                        MoClp = item.MoClp
                    };
                    consolidated[key] = existing;
                }
                else
                {
                    // Only a zero cost is replaced, so the first positive unit cost found under a
                    // key wins over later differing ones.
                    existing.CantidadTotal += totalQty;
                    // Fill in costs if they were previously 0
                    if (existing.MatClp == 0 && item.MatClp > 0) existing.MatClp = item.MatClp;
                    if (existing.MoClp == 0 && item.MoClp > 0) existing.MoClp = item.MoClp;
                    if (string.IsNullOrWhiteSpace(existing.PartidaCodigo) && !string.IsNullOrWhiteSpace(item.PartidaCodigo))
                        existing.PartidaCodigo = item.PartidaCodigo;
                }
            }
        }

        return consolidated.Values.OrderBy(x => x.Categoria).ThenBy(x => x.Descripcion).ToList();
    }

    public static List<CubicacionRow> GenerarFilasCubicacion(
        TipologiasEdificioData data,
        IEnumerable<ItemizadoRow> itemizado,
        decimal valorUfClp = 38500m)
    {
        var rows = new List<CubicacionRow>();
        if (data == null) return rows;

        var consolidado = CalcularConsolidadoMateriales(data);
        // An empty consolidation ends early; otherwise non-title itemizado rows are indexed by
        // trimmed Item code ignoring case, and ToDictionary throws if two share a code.
        if (consolidado.Count == 0) return rows;

        // Create map of itemizado to find the correct ItemId (partida) for cubicaciones
        var partidasMap = (itemizado ?? Enumerable.Empty<ItemizadoRow>())
            .Where(it => !it.EsTitulo && !string.IsNullOrWhiteSpace(it.Item))
            .ToDictionary(it => it.Item.Trim(), it => it, StringComparer.OrdinalIgnoreCase);

        // Fallback partida: the first non-title row whose description contains "departamento" in
        // any case, else the first non-title row, else null.
        var defaultPartida = (itemizado ?? Enumerable.Empty<ItemizadoRow>())
            .FirstOrDefault(it => !it.EsTitulo && it.Descripcion.Contains("departamento", StringComparison.OrdinalIgnoreCase))
            ?? (itemizado ?? Enumerable.Empty<ItemizadoRow>()).FirstOrDefault(it => !it.EsTitulo);

        // A non-positive valorUfClp falls back to PriceConversion.DefaultValorUfClp.
        decimal uf = valorUfClp > 0 ? valorUfClp : PriceConversion.DefaultValorUfClp;

        foreach (var mat in consolidado)
        {
            // ItemId comes from the row matching the material's PartidaCodigo, else the fallback
            // partida, else stays empty.
            string itemId = "";
            if (!string.IsNullOrWhiteSpace(mat.PartidaCodigo) && partidasMap.TryGetValue(mat.PartidaCodigo.Trim(), out var targetPartida))
            {
                itemId = targetPartida.Id;
            }
            else if (defaultPartida != null)
            {
                itemId = defaultPartida.Id;
            }

            // UF costs are CLP divided by uf and rounded to four decimals, e.g. 77000 CLP at 38500
            // gives 2.0000.
            var cub = new CubicacionRow
            {
                ItemId = itemId,
                Tipo = "MAT",
                Codigo = mat.Codigo,
                Descripcion = mat.Descripcion,
                Unidad = mat.Unidad,
                Categoria = mat.Categoria,
                Cantidad = mat.CantidadTotal,
                MatClp = mat.MatClp,
                MoClp = mat.MoClp,
                MatUf = uf > 0 ? Math.Round(mat.MatClp / uf, 4) : 0m,
                MoUf = uf > 0 ? Math.Round(mat.MoClp / uf, 4) : 0m,
                Area = "Departamentos"
            };
            rows.Add(cub);
        }

        return rows;
    }
}
