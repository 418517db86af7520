/*
 * Builds a per-zone (floor) material summary from a budget version. Each active zone, ordered by
 * Orden, gets its own bucket, and a fallback "Sin zona / General" bucket takes rows whose zone
 * cannot be resolved. The first pass reads cubicación quantity rows and resolves each one to a
 * resource. It prices the resource from its valorization, preferring the snapshot and converting
 * UF to CLP, and falls back to catalog CLP prices. The second pass runs unless the mode is
 * "manual" and adds SC materials aggregated per floor, matching floors by zone name and materials
 * by catalog description. Only non-empty buckets are returned, in zone order with the fallback
 * last, and each bucket's items are sorted by category and then by code.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace MileTo;

public sealed class FloorSummaryMaterialItemDto
{
    public string Codigo { get; set; } = "";
    public string Descripcion { get; set; } = "";
    public string Unidad { get; set; } = "";
    public decimal Cantidad { get; set; }
    public decimal PrecioUnitClp { get; set; }
    /// <summary>
    /// Computed on every read, so quantities merged later are reflected. For example, 3 × 1500
    /// gives 4500.
    /// </summary>
    public decimal SubtotalClp => Cantidad * PrecioUnitClp;
    /// <summary>
    /// GetSummary merges rows only when their Fuente values match, so one material can appear twice
    /// on a floor, once for each source.
    /// </summary>
    public string Fuente { get; set; } = "Cubicación"; // "Cubicación" o "Cub. SC"
    public string Categoria { get; set; } = "Otros";
}

public sealed class FloorSummaryDto
{
    public string ZonaId { get; set; } = "";
    public string ZonaNombre { get; set; } = "Sin zona";
    public int Orden { get; set; }
    public List<FloorSummaryMaterialItemDto> Materiales { get; set; } = new();
    
    // Metrics for UI
    public decimal CostoTotalClp => Materiales.Sum(m => m.SubtotalClp);
    /// <summary>
    /// SC rows with no catalog match have an empty Codigo, so all of them together count as a
    /// single unique material.
    /// </summary>
    public int MaterialesUnicosCount => Materiales.Select(m => m.Codigo).Distinct(StringComparer.OrdinalIgnoreCase).Count();
    public decimal CantidadTotal => Materiales.Sum(m => m.Cantidad);
}

public sealed class FloorSummaryService
{
    /// <summary>
    /// The first matching rule wins, so the order of the checks matters. For example, "CAJA PVC"
    /// contains PVC and becomes "Cañerías y Bandejas" before the Accesorios test is reached. Code
    /// prefixes and description substrings are both compared in invariant uppercase.
    /// </summary>
    private static string DeterminarCategoria(string? codigo, string? descripcion, string? tipo)
    {
        // Items with both code and description blank skip all keyword tests.
        if (string.IsNullOrWhiteSpace(codigo) && string.IsNullOrWhiteSpace(descripcion))
            return "Otros";

        var desc = (descripcion ?? "").ToUpperInvariant();
        var cod = (codigo ?? "").ToUpperInvariant();

        // Conductores
        if (cod.StartsWith("CON") || desc.Contains("CABLE") || desc.Contains("ALAMBRE") || desc.Contains("CONDUCTOR") || desc.Contains("THHN") || desc.Contains("NYA"))
            return "Conductores";

        // Cañerías y Bandejas
        if (cod.StartsWith("BAN") || cod.StartsWith("TUB") || desc.Contains("TUBERÍA") || desc.Contains("TUBERIA") || desc.Contains("BANDEJA") || desc.Contains("EMT") || desc.Contains("PVC") || desc.Contains("CANAL"))
            return "Cañerías y Bandejas";

        // Accesorios
        if (cod.StartsWith("ACC") || desc.Contains("CAJA") || desc.Contains("CONECTOR") || desc.Contains("CURVA") || desc.Contains("TERMINAL") || desc.Contains("SOPORTE") || desc.Contains("ABRAZADERA"))
            return "Accesorios";

        // Artefactos SC
        if (cod.StartsWith("LUM") || cod.StartsWith("ENC") || cod.StartsWith("INT") || desc.Contains("LUMINARIA") || desc.Contains("ENCHUFE") || desc.Contains("INTERRUPTOR") || desc.Contains("FOCO") || desc.Contains("SENSOR"))
            return "Artefactos SC";

        return "Otros";
    }

    public List<FloorSummaryDto> GetSummary(BudgetVersionData data, string consolidacionMode = "both")
    {
        var result = new List<FloorSummaryDto>();
        // A null input yields an empty list rather than an exception.
        if (data is null) return result;

        var zonasActivas = data.Zonas.Where(z => z.Activa).OrderBy(z => z.Orden).ToList();
        // Active zone Ids must be unique ignoring case, or ToDictionary throws.
        var zonaDict = zonasActivas.ToDictionary(z => z.Id, z => z, StringComparer.OrdinalIgnoreCase);

        var floorDict = new Dictionary<string, FloorSummaryDto>(StringComparer.OrdinalIgnoreCase);
        foreach (var z in zonasActivas)
        {
            floorDict[z.Id] = new FloorSummaryDto { ZonaId = z.Id, ZonaNombre = z.Nombre, Orden = z.Orden };
        }
        
        // Grupo "Sin zona" (Fallback)
        var noZonaFloor = new FloorSummaryDto { ZonaId = "", ZonaNombre = "Sin zona / General", Orden = 9999 };
        
        // Grouping first keeps only the first material per normalized code, so duplicate catalog
        // codes do not make ToDictionary throw.
        var materialesByCode = data.Materiales
            .GroupBy(m => m.CodigoNormalizado, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        // Resource Ids must be unique ignoring case, or this throws.
        var recursosById = data.CubicacionRecursos
            .ToDictionary(r => r.Id, r => r, StringComparer.OrdinalIgnoreCase);
        // Only one valorization per RecursoId is allowed, and a duplicate makes this throw.
        var valorizacionesByRecurso = data.CubicacionValorizaciones
            .ToDictionary(v => v.RecursoId, v => v, StringComparer.OrdinalIgnoreCase);

        // 1. Cubicación por Recursos (CubicacionZonaCantidadRow)
        foreach (var grupo in data.CubicacionZonaCantidades)
        {
            // Rows with a non-positive quantity, an unknown resource or a blank resource code are
            // dropped entirely.
            if (grupo.Cantidad <= 0) continue;
            if (!recursosById.TryGetValue(grupo.RecursoId, out var recurso) || string.IsNullOrWhiteSpace(recurso.Codigo)) continue;

            // A blank zone id, or an id of an inactive or unknown zone, sends the row to the
            // fallback bucket.
            var floorDto = string.IsNullOrWhiteSpace(grupo.ZonaId) || !zonaDict.ContainsKey(grupo.ZonaId) 
                ? noZonaFloor 
                : floorDict[grupo.ZonaId];

            // The price is in UF (material plus labour) times the project's UF value. For example,
            // with MatUf 0.5, MoUf 0.25 and ValorUfClp 36000, the price is 0.75 × 36000 = 27000
            // CLP. The snapshot, when present, overrides the live valorization fields.
            decimal unitCost = 0m;
            if (valorizacionesByRecurso.TryGetValue(recurso.Id, out var vMan))
            {
                if (vMan.PrecioSnapshot != null) {
                    unitCost = (vMan.PrecioSnapshot.MatUf + vMan.PrecioSnapshot.MoUf) * data.Proyecto.ValorUfClp;
                } else {
                    unitCost = (vMan.MatUf + vMan.MoUf) * data.Proyecto.ValorUfClp;
                }
            }
            // The catalog price is used whenever the valorization gave zero, whether there was no
            // valorization or its values summed to zero. The lookup uses the normalized resource
            // code.
            if (unitCost == 0m && materialesByCode.TryGetValue(CodeHelper.Normalize(recurso.Codigo), out var mat))
                unitCost = mat.MatClpConFallback + mat.MoClpConFallback;

            // Rows merge by code only within the "Cubicación" source. A merged row keeps the unit
            // price, description and category of the first row seen and only adds quantity.
            var existing = floorDto.Materiales.FirstOrDefault(m => string.Equals(m.Codigo, recurso.Codigo, StringComparison.OrdinalIgnoreCase) && m.Fuente == "Cubicación");
            if (existing != null)
                existing.Cantidad += grupo.Cantidad;
            else
                floorDto.Materiales.Add(new FloorSummaryMaterialItemDto
                {
                    Codigo = recurso.Codigo,
                    Descripcion = recurso.Descripcion,
                    Unidad = recurso.Unidad,
                    Cantidad = grupo.Cantidad,
                    PrecioUnitClp = unitCost,
                    Fuente = "Cubicación",
                    Categoria = DeterminarCategoria(recurso.Codigo, recurso.Descripcion, recurso.Tipo)
                });
        }

        // 2. Cubicación SC (Coexistence)
        
        if (!string.Equals(consolidacionMode, "manual", StringComparison.OrdinalIgnoreCase))
        {
            // Any mode other than "manual" adds the SC materials on top of the cubicación materials.
            var aggSc = CubicacionSCEngine.AggregateMaterialesPorPiso(data.CubicacionSC, data.CubicacionScConfig, zonasActivas);
            // Each aggregated group is one floor name carrying its summed SC materials.
            foreach (var grupo in aggSc)
            {
                // The names "Sin piso" and "Sin zona", and any name matching no active zone
                // (ignoring case), go to the fallback bucket. Otherwise the first active zone with
                // that name is used.
                var floorDto = string.Equals(grupo.Nombre, "Sin piso", StringComparison.OrdinalIgnoreCase) || string.Equals(grupo.Nombre, "Sin zona", StringComparison.OrdinalIgnoreCase)
                    ? noZonaFloor
                    : (zonasActivas.FirstOrDefault(z => string.Equals(z.Nombre, grupo.Nombre, StringComparison.OrdinalIgnoreCase)) is var z && z is not null ? floorDict[z.Id] : noZonaFloor);

                foreach (var mat in grupo.Materiales)
                {
                    // Non-positive SC quantities are skipped.
                    if (mat.Cantidad <= 0) continue;
                    
                    var cleanName = mat.Nombre.Trim();
                    var codigo = "";
                    decimal unitCost = 0m;
                    var desc = cleanName;
                    
                    // The catalog is searched by exact description, ignoring case, against the
                    // trimmed SC name. With no match the item keeps an empty code, a zero price
                    // and the trimmed name.
                    var dbMat = data.Materiales.FirstOrDefault(m => string.Equals(m.Descripcion, cleanName, StringComparison.OrdinalIgnoreCase));
                    if (dbMat != null)
                    {
                        codigo = dbMat.Codigo;
                        unitCost = dbMat.MatClpConFallback + dbMat.MoClpConFallback;
                        desc = dbMat.Descripcion;
                    }

                    // SC rows merge by description only within the "Cub. SC" source. This is
                    // independent of the code-based merge above.
                    var existing = floorDto.Materiales.FirstOrDefault(m => string.Equals(m.Descripcion, desc, StringComparison.OrdinalIgnoreCase) && m.Fuente == "Cub. SC");
                    if (existing != null)
                        existing.Cantidad += mat.Cantidad;
                    else
                        floorDto.Materiales.Add(new FloorSummaryMaterialItemDto
                        {
                            Codigo = codigo,
                            Descripcion = desc,
                            Unidad = mat.Unidad,
                            Cantidad = mat.Cantidad,
                            PrecioUnitClp = unitCost,
                            Fuente = "Cub. SC",
                            Categoria = DeterminarCategoria(codigo, desc, "MAT")
                        });
                }
            }
        }

        // Iterating zonasActivas keeps the output in Orden order, and zones with no materials are
        // omitted.
        foreach (var z in zonasActivas)
        {
            var f = floorDict[z.Id];
            if (f.Materiales.Count > 0) 
            {
                // Items are sorted by category with the default string comparer, then by code
                // ignoring case.
                f.Materiales = f.Materiales.OrderBy(m => m.Categoria).ThenBy(m => m.Codigo, StringComparer.OrdinalIgnoreCase).ToList();
                result.Add(f);
            }
        }
        
        // The fallback bucket is appended after all zones and only when it has items. Its Orden of
        // 9999 plays no part in this ordering.
        if (noZonaFloor.Materiales.Count > 0)
        {
            noZonaFloor.Materiales = noZonaFloor.Materiales.OrderBy(m => m.Categoria).ThenBy(m => m.Codigo, StringComparer.OrdinalIgnoreCase).ToList();
            result.Add(noZonaFloor);
        }

        return result;
    }
}
