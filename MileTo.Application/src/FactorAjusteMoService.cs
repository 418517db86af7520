
/*
 * Gathers the inputs for the labour adjustment factor and hands them to FactorAjusteMoCalculator:
 * one real direct-labour amount in CLP and one line per budget row with positive quantity. The
 * real amount comes from project fields or from the labour rows, and each line's values depend on
 * how its matching material defines labour. An explicitly passed project takes precedence over the
 * one stored in the file data.
 */
namespace MileTo;

/// <summary>
/// Resuelve el factor de ajuste M.O. usando datos del proyecto y el presupuesto (<see cref="ProjectFileData.Cubicacion"/>).
/// </summary>
public static class FactorAjusteMoService
{
    public static FactorAjusteMoResultado CalcularParaProyecto(ProjectFileData data, ProjectInfoRow? proyecto)
    {
        data ??= new ProjectFileData();
        var p = proyecto ?? data.Proyecto ?? new ProjectInfoRow();
        var moReal = ResolverMoRealClp(data, p);
        var lineas = ConstruirLineas(data.Cubicacion, data.Materiales, p);
        return FactorAjusteMoCalculator.Calcular(moReal, lineas);
    }

    /// <summary>MO directa real en CLP: campo proyecto o suma de Mano de Obra del proyecto × duración.</summary>
    public static decimal ResolverMoRealClp(ProjectFileData data, ProjectInfoRow proyecto)
    {
        var p = proyecto ?? new ProjectInfoRow();
        // The order is: an explicit direct-labour amount, then the labour rows summed over the
        // duration with social charges, then the total labour field, then 0.
        if (p.MoDirectaClp > 0m)
            return p.MoDirectaClp;

        data ??= new ProjectFileData();
        // A missing or non-positive duration counts as 12 months; ResolverDiasHombre uses the same
        // default.
        var meses = p.MoDuracionMeses > 0 ? p.MoDuracionMeses : 12;
        if (data.MoDirecta is { Count: > 0 })
            return ExcelCostosBridge.SumMoDirectaConLeyes(data.MoDirecta, meses, p.LeyesSocialesMoPct);

        if (p.MoTotalClp > 0m)
            return p.MoTotalClp;

        return 0m;
    }

    /// <summary>Días hombre de Mano de Obra del proyecto para marcador oficial en presupuesto.</summary>
    public static decimal ResolverDiasHombre(ProjectFileData data, ProjectInfoRow proyecto)
    {
        var p = proyecto ?? new ProjectInfoRow();
        data ??= new ProjectFileData();
        var meses = p.MoDuracionMeses > 0 ? p.MoDuracionMeses : 12;
        return ExcelCostosBridge.SumDiasHombreDirecta(data.MoDirecta, meses);
    }

    /// <summary>
    /// Líneas para neto MO PAC del presupuesto; un solo factor para MO variable y campos fijos (ítem × cantidad).
    /// </summary>
    public static IReadOnlyList<FactorAjusteMoLinea> ConstruirLineas(
        IEnumerable<CubicacionRow> cubicacion,
        IEnumerable<MaterialRow> materiales,
        ProjectInfoRow? proyecto)
    {
        var matPorCodigo = new Dictionary<string, MaterialRow>(StringComparer.OrdinalIgnoreCase);
        // Materials are indexed by trimmed code, ignoring case; a later material with the same
        // code replaces an earlier one.
        foreach (var m in materiales ?? [])
        {
            if (!string.IsNullOrWhiteSpace(m.Codigo))
                matPorCodigo[m.Codigo.Trim()] = m;
        }

        var lineas = new List<FactorAjusteMoLinea>();
        foreach (var i in cubicacion ?? [])
        {
            // Rows with zero or negative quantity produce no line.
            if (i.Cantidad <= 0m)
                continue;

            MaterialRow? mat = null;
            if (!string.IsNullOrWhiteSpace(i.Codigo))
                matPorCodigo.TryGetValue(i.Codigo.Trim(), out mat);

            lineas.Add(ConstruirLinea(mat, i, proyecto));
        }

        return lineas;
    }

    private static FactorAjusteMoLinea ConstruirLinea(MaterialRow? material, CubicacionRow row, ProjectInfoRow? proyecto)
    {
        // The branches are checked in order and the first match decides where the amount goes:
        // direct labour amounts go in the first value, percentage- and factor-based amounts in the
        // second. A row without a matching material uses its own fallback labour cost.
        if (material is null)
            return new FactorAjusteMoLinea(row.MoClpConFallback, 0m, row.Cantidad);

        if (MaterialMoResolver.DebeUsarRendimiento(material, proyecto))
        {
            var moClp = MaterialMoResolver.MoClpEfectiva(material, proyecto);
            return new FactorAjusteMoLinea(FijaConRespaldo(moClp, row), 0m, row.Cantidad);
        }

        if (MaterialMoResolver.DebeUsarPorcentaje(material))
        {
            // The percentage applies to the material's own cost, or to the row's fallback cost
            // when that is not positive: 5000 at 20% gives 1000.
            var baseMat = material.MatClp > 0m ? material.MatClp : row.MatClpConFallback;
            var fijo = baseMat * (material.MoPorcentajeMaterial / 100m);
            return new FactorAjusteMoLinea(0m, fijo, row.Cantidad);
        }

        // A material with no formula type but a positive factor base is also handled as
        // factor-based.
        if (MaterialMoResolver.DebeUsarFactor(material) ||
            (string.IsNullOrWhiteSpace(material.MoFormulaTipo) && material.MoFactorBase > 0m))
        {
            var baseFactor = MaterialMoResolver.BaseMoFactor(material);
            return new FactorAjusteMoLinea(0m, baseFactor, row.Cantidad);
        }

        return new FactorAjusteMoLinea(FijaConRespaldo(material.MoClp, row), 0m, row.Cantidad);
    }

    /// <summary>
    /// A non-positive catalogue amount falls back to the row's labour cost.
    /// </summary>
    private static decimal FijaConRespaldo(decimal moCatalogo, CubicacionRow row) =>
        moCatalogo > 0m ? moCatalogo : row.MoClpConFallback;
}
