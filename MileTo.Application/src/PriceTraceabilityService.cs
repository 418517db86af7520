/*
 * Builds a flat price traceability report from a material price list, cubicacion lines and APU
 * resources. Each cubicacion code gives one row priced from its matching material, or from the
 * line itself when no material matches, and each APU resource gives its own row; both get a status
 * from a resolver that checks its conditions in a fixed order. Rows are then merged by origin,
 * code and usage and sorted with non-OK rows first, then by code. Null inputs count as empty lists
 * and a missing project as a default one.
 */
using MileTo;

namespace MileTo;

public sealed class PriceTraceabilityService : IPriceTraceabilityService
{
    public IReadOnlyList<PriceTraceabilityRow> Build(
        IEnumerable<MaterialRow> materiales,
        IEnumerable<CubicacionRow> cubicacion,
        IEnumerable<ApuRow> apus,
        ProjectInfoRow proyecto = null,
        string usuario = null)
    {
        proyecto ??= new ProjectInfoRow();
        // A blank user name falls back to the project's user name.
        usuario = string.IsNullOrWhiteSpace(usuario) ? proyecto.UsuarioNombre : usuario;

        var matList = (materiales ?? Enumerable.Empty<MaterialRow>()).ToList();
        var cubList = (cubicacion ?? Enumerable.Empty<CubicacionRow>()).ToList();
        var apuList = (apus ?? Enumerable.Empty<ApuRow>()).ToList();
        var result = new List<PriceTraceabilityRow>();

        // Codes are trimmed and compared ignoring case, and the first material wins for a repeated
        // code; rows with a blank code cannot be matched.
        var materialByCode = matList
            .Where(x => !string.IsNullOrWhiteSpace(x.Codigo))
            .GroupBy(x => x.Codigo.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        // Lines are grouped by trimmed code, so "a01" and "A01 " yield one row; the first line
        // supplies fallback text, and up to 8 distinct ItemIds from the group fill UsadoEn.
        foreach (var g in cubList.Where(x => !string.IsNullOrWhiteSpace(x.Codigo)).GroupBy(x => x.Codigo.Trim(), StringComparer.OrdinalIgnoreCase))
        {
            var line = g.First();
            materialByCode.TryGetValue(g.Key, out var material);
            // For example, a material with MatUf 1.2 and MoUf 0.3 gives 1.5; without a material,
            // the first cubicacion line's own UF values are summed.
            var precioUf = material != null ? material.MatUf + material.MoUf : line.MatUf + line.MoUf;
            // Origin and observation depend on whether a material matched; without a material, the
            // last update is the project's modification date, or now when that date is unset.
            result.Add(new PriceTraceabilityRow
            {
                Codigo = g.Key,
                Descripcion = material?.Descripcion ?? line.Descripcion ?? "",
                Unidad = material?.Unidad ?? line.Unidad ?? "",
                PrecioUf = precioUf,
                Moneda = material?.MonedaPrecio ?? "CLP",
                UfUsadaClp = proyecto.ValorUfClp,
                Proveedor = material?.Proveedor ?? "",
                Origen = material?.OrigenPrecio ?? (material != null ? "Lista de precios" : "Cubicación manual"),
                Usuario = string.IsNullOrWhiteSpace(material?.UsuarioPrecio) ? usuario ?? "" : material.UsuarioPrecio,
                FechaPrecio = material?.FechaPrecio ?? (material == null ? DateTime.Today : DateTime.Today),
                UltimaActualizacion = material?.UltimaActualizacionPrecio ?? (material == null ? proyecto.FechaModificacion == default ? AppClock.Now : proyecto.FechaModificacion : AppClock.Now),
                Estado = ResolveMaterialStatus(material, precioUf, proyecto),
                UsadoEn = string.Join(", ", g.Select(x => x.ItemId).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().Take(8)),
                Observacion = material == null ? "Código usado en cubicación, pero no existe en la lista de precios." : "Precio tomado desde lista maestra."
            });
        }

        // Every resource becomes its own row; its code falls back to the resource Id when no
        // material code is set.
        foreach (var apu in apuList)
        {
            foreach (var recurso in apu.Recursos ?? new List<ApuRecursoRow>())
            {
                var code = string.IsNullOrWhiteSpace(recurso.CodigoMaterial) ? recurso.Id : recurso.CodigoMaterial.Trim();
                // Missing price, provider review and manual results stay as they are; only a
                // date-based result is re-evaluated below.
                var estado = ResolveApuResourceStatus(recurso, proyecto);
                // A resource without its own price date is judged by the APU price date.
                if (recurso.FechaPrecio == default && estado is PriceTraceStatus.PrecioVencido or PriceTraceStatus.OK)
                    estado = proyecto.IsPrecioVencido(apu.FechaPrecio) ? PriceTraceStatus.PrecioVencido : PriceTraceStatus.OK;
                result.Add(new PriceTraceabilityRow
                {
                    Codigo = code,
                    Descripcion = recurso.Descripcion ?? apu.Descripcion ?? "",
                    Unidad = recurso.Unidad ?? apu.Unidad ?? "",
                    PrecioUf = recurso.PrecioBaseUf,
                    Moneda = "CLP",
                    UfUsadaClp = proyecto.ValorUfClp,
                    Proveedor = recurso.Proveedor ?? apu.Proveedor ?? "",
                    Origen = string.IsNullOrWhiteSpace(recurso.FuentePrecio) ? "APU" : recurso.FuentePrecio,
                    Usuario = usuario ?? "",
                    FechaPrecio = recurso.FechaPrecio == default ? apu.FechaPrecio : recurso.FechaPrecio,
                    UltimaActualizacion = proyecto.FechaModificacion == default ? AppClock.Now : proyecto.FechaModificacion,
                    Estado = estado,
                    UsadoEn = apu.ItemId,
                    Observacion = recurso.Nota ?? "Recurso de APU profesional."
                });
            }
        }

        // Rows with the same origin, code and usage are merged; OK rows sort with key 1, after
        // every flagged row, which sorts with key 0.
        return result
            .GroupBy(x => $"{x.Origen}|{x.Codigo}|{x.UsadoEn}", StringComparer.OrdinalIgnoreCase)
            .Select(g => Merge(g.ToList()))
            .OrderBy(x => x.Estado == PriceTraceStatus.OK ? 1 : 0)
            .ThenBy(x => x.Codigo)
            .ToList();
    }

    /// <summary>
    /// The order of checks decides precedence: a zero or negative price beats all else, so a row
    /// with price 0 and an expired date reports FaltaPrecio; expiry is tested only when the
    /// material has a date.
    /// </summary>
    private static PriceTraceStatus ResolveMaterialStatus(MaterialRow material, decimal precioUf, ProjectInfoRow proyecto)
    {
        if (precioUf <= 0) return PriceTraceStatus.FaltaPrecio;
        if (material == null) return PriceTraceStatus.RevisarProveedor;
        if (material.FechaPrecio != default && proyecto.IsPrecioVencido(material.FechaPrecio)) return PriceTraceStatus.PrecioVencido;
        if (string.Equals(material.EstadoPrecio, "ManualSinRespaldo", StringComparison.OrdinalIgnoreCase)) return PriceTraceStatus.ManualSinRespaldo;
        if (string.Equals(material.EstadoPrecio, "ImportadoSinValidar", StringComparison.OrdinalIgnoreCase)) return PriceTraceStatus.RevisarProveedor;
        return PriceTraceStatus.OK;
    }

    /// <summary>
    /// A labor or subcontract resource with no unit hours, or any resource with a non-positive
    /// Rendimiento, is sent for provider review before the manual and date checks run.
    /// </summary>
    private static PriceTraceStatus ResolveApuResourceStatus(ApuRecursoRow recurso, ProjectInfoRow proyecto)
    {
        if (recurso.PrecioBaseUf <= 0) return PriceTraceStatus.FaltaPrecio;
        if (recurso.Tipo is ApuTipoRecurso.ManoObra or ApuTipoRecurso.Subcontrato && recurso.HHUnitarias <= 0) return PriceTraceStatus.RevisarProveedor;
        if (recurso.Rendimiento <= 0) return PriceTraceStatus.RevisarProveedor;
        if (string.IsNullOrWhiteSpace(recurso.Proveedor) && string.Equals(recurso.FuentePrecio, "Manual", StringComparison.OrdinalIgnoreCase)) return PriceTraceStatus.ManualSinRespaldo;
        if (proyecto.IsPrecioVencido(recurso.FechaPrecio)) return PriceTraceStatus.PrecioVencido;
        return PriceTraceStatus.OK;
    }

    /// <summary>
    /// The first row of the group is edited and returned; UsadoEn joins up to 12 distinct usages,
    /// and the status becomes the first non-OK status in the order the rows were added.
    /// </summary>
    private static PriceTraceabilityRow Merge(IReadOnlyList<PriceTraceabilityRow> rows)
    {
        var first = rows[0];
        first.UsadoEn = string.Join(", ", rows.Select(x => x.UsadoEn).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().Take(12));
        if (rows.Any(x => x.Estado != PriceTraceStatus.OK))
        {
            first.Estado = rows.First(x => x.Estado != PriceTraceStatus.OK).Estado;
        }
        return first;
    }
}
