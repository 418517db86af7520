namespace MileTo;

/// <summary>
/// Resuelve el costo de mano de obra efectivo según tarifa HH vs rendimiento.
/// Encapsula la regla: si hay tarifa maestra (CLP/HH) Y rendimiento del material (DH/ML),
/// el MO del costo = TarifaHh / Rendimiento.  De lo contrario, usa CU MO (MoClp) manual.
/// </summary>
public static class MaterialMoResolver
{
    /// <summary>
    /// The mode and formula names are compared case-insensitively throughout, so stored values may
    /// differ in case from these constants.
    /// </summary>
    public const string ModoDirecto = "Directo";
    public const string ModoRendimiento = "Rendimiento";
    public const string MoFormulaPorcentaje = "Porcentaje";
    public const string MoFormulaFactor = "Factor";
    public const string MoFormulaDirecto = "Directo";
    public const decimal IndiceMoFaDefault = 0m;
    public const decimal IndiceMoFaHeredado = 62.80m;
    /// <summary>Días laborales por mes usados para derivar la tarifa diaria.</summary>
    public const decimal DiasPorJornal = 22m;

    /// <summary>
    /// Determina si el material debe usar MO por rendimiento (DH/ML) en lugar del CU MO manual.
    /// Regla: hay tarifa maestra (CLP/DH) Y rendimiento del material (DH/ML) mayor que 0.
    /// </summary>
    public static bool DebeUsarRendimiento(MaterialRow? material, ProjectInfoRow? project)
    {
        // Rate-based labour needs both rows; without either, callers fall through to the
        // percentage, factor or manual rules.
        if (material == null || project == null) return false;
        if (!string.Equals(project.ModoMoInstalacion, ModoRendimiento, StringComparison.OrdinalIgnoreCase))
            return false;
        // Both values must be positive, which also keeps the division in MoClpEfectiva away from
        // zero.
        return project.TarifaDhClp > 0 && material.RendimientoDh > 0;
    }

    /// <summary>
    /// A percentage formula with a zero or negative percentage does not count, so MoClpEfectiva
    /// falls through to the factor or manual value.
    /// </summary>
    public static bool DebeUsarPorcentaje(MaterialRow? material)
    {
        if (material == null) return false;
        if (!string.Equals(material.MoFormulaTipo, MoFormulaPorcentaje, StringComparison.OrdinalIgnoreCase)) return false;
        return material.MoPorcentajeMaterial > 0;
    }

    public static bool DebeUsarFactor(MaterialRow? material)
    {
        if (material == null) return false;
        return string.Equals(material.MoFormulaTipo, MoFormulaFactor, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Mutates the material in place. Percentage and Directo are left untouched. Factor gets a base
    /// copied from MoClp if it has none. Any other type with a positive base becomes Factor. A
    /// blank type with a positive MoClp becomes Factor with MoClp as its base.
    /// </summary>
    public static void NormalizarFormulaMaterial(MaterialRow? material)
    {
        if (material == null) return;
        if (string.Equals(material.MoFormulaTipo, MoFormulaPorcentaje, StringComparison.OrdinalIgnoreCase)) return;
        if (string.Equals(material.MoFormulaTipo, MoFormulaDirecto, StringComparison.OrdinalIgnoreCase)) return;
        if (string.Equals(material.MoFormulaTipo, MoFormulaFactor, StringComparison.OrdinalIgnoreCase))
        {
            // Keeps an existing positive base; MoClp only fills an empty one.
            if (material.MoFactorBase <= 0 && material.MoClp > 0)
                material.MoFactorBase = material.MoClp;
            return;
        }
        if (material.MoFactorBase > 0)
        {
            material.MoFormulaTipo = MoFormulaFactor;
            return;
        }
        if (string.IsNullOrWhiteSpace(material.MoFormulaTipo) && material.MoClp > 0)
        {
            material.MoFormulaTipo = MoFormulaFactor;
            material.MoFactorBase = material.MoClp;
        }
    }

    /// <summary>
    /// Falls back to MoClp when no positive base is stored, so a Factor material without a base
    /// still yields a value.
    /// </summary>
    public static decimal BaseMoFactor(MaterialRow? material)
    {
        if (material == null) return 0m;
        return material.MoFactorBase > 0 ? material.MoFactorBase : material.MoClp;
    }

    /// <summary>
    /// Recovers a base by dividing MoClp by the index last applied, or by the project index when
    /// none is given. For example, MoClp 1500 with index 1.5 gives base 1000. With no positive
    /// index, MoClp is returned as the base.
    /// </summary>
    public static decimal InferirBaseMoFactor(MaterialRow? material, ProjectInfoRow? project, decimal? indiceEfectivoAnterior = null)
    {
        if (material == null) return 0m;
        if (material.MoFactorBase > 0) return material.MoFactorBase;
        var brt = indiceEfectivoAnterior.HasValue && indiceEfectivoAnterior.Value > 0
            ? indiceEfectivoAnterior.Value
            : IndiceFa(project);
        return material.MoClp > 0 && brt > 0
            ? Math.Round(material.MoClp / brt, 4, MidpointRounding.AwayFromZero)
            : material.MoClp;
    }

    /// <summary>
    /// Zero or a negative index means "no index"; callers then use a factor of 1.
    /// </summary>
    public static decimal IndiceFa(ProjectInfoRow? project)
    {
        if (project == null || project.IndiceMoFa <= 0) return 0m;
        return project.IndiceMoFa;
    }

    public static decimal NormalizarFaGuardado(decimal indiceGuardado)
    {
        return Math.Max(0m, indiceGuardado);
    }

    /// <summary>
    /// For example, material 10000, 15 % and index 1.5 gives 10000 × 0.15 × 1.5 = 2250. A
    /// non-positive index leaves the plain percentage, 1500.
    /// </summary>
    public static decimal MoClpPorPorcentaje(decimal matClp, decimal porcentajeMaterial, decimal indiceMoFa)
    {
        if (matClp <= 0m || porcentajeMaterial <= 0m) return 0m;
        var factor = indiceMoFa > 0m ? indiceMoFa : 1m;
        return Math.Round(matClp * (porcentajeMaterial / 100m) * factor, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// For example, base 1000 with index 1.5 gives 1500; with index 0 it gives 1000.
    /// </summary>
    public static decimal MoClpPorFactor(decimal baseMo, decimal indiceMoFa)
    {
        if (baseMo <= 0m) return 0m;
        var factor = indiceMoFa > 0m ? indiceMoFa : 1m;
        return Math.Round(baseMo * factor, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Devuelve el MO efectivo (CLP/ML) según el modo del proyecto:
    /// - Por rendimiento: TarifaDhClp / RendimientoDh.
    /// - Por porcentaje: CostoMaterial * PorcentajeMO * FA global.
    /// - Por factor: base MO * FA global.
    /// - De lo contrario: material.MoClp manual.
    /// </summary>
    public static decimal MoClpEfectiva(MaterialRow? material, ProjectInfoRow? project)
    {
        // Order matters: a project in Rendimiento mode overrides any formula stored on the
        // material; Porcentaje is checked before Factor.
        if (material == null) return 0m;
        if (DebeUsarRendimiento(material, project))
            return Math.Round(project!.TarifaDhClp / material.RendimientoDh, 2, MidpointRounding.AwayFromZero);
        if (DebeUsarPorcentaje(material))
            return MoClpPorPorcentaje(material.MatClp, material.MoPorcentajeMaterial, IndiceFa(project));
        if (DebeUsarFactor(material))
            return MoClpPorFactor(BaseMoFactor(material), IndiceFa(project));
        return material.MoClp;
    }

    /// <summary>
    /// Calcula el CLP/DH (tarifa maestra de mano de obra) a partir del sueldo base mensual
    /// y, opcionalmente, leyes sociales sobre sueldo.
    /// Fórmula: CLP/DH = sueldo_mensual / 22 * (1 + leyes_sociales / 100)
    /// </summary>
    public static decimal DerivarTarifaDh(decimal sueldoMensualClp, decimal leyesSocialesPct, bool conLeyes)
    {
        // For example, 660000 / 22 = 30000 per day; with 20 % social charges, 30000 × 1.2 = 36000.
        // The result is rounded to whole units.
        if (sueldoMensualClp <= 0) return 0m;
        var diasPorMes = DiasPorJornal;
        var aux = sueldoMensualClp / diasPorMes;
        if (conLeyes && leyesSocialesPct > 0)
            aux *= 1m + leyesSocialesPct / 100m;
        return Math.Round(aux, 0, MidpointRounding.AwayFromZero);
    }
}
