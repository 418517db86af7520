/*
 * Builds the settings a budget calculation reads from a project row: markup, currency, commercial
 * model, APU mode, manual UF amounts and per-family presentation factors. FromProject copies and
 * clamps project values, clones partida rules, and parses the markup method and APU mode with
 * fallbacks. When family factors are enabled, it fills a case-insensitive factor map from
 * "MarkupFactor_" variables and from service-to-canonical family assignments.
 * ResolvePresentationFactor and TryResolvePresentationFactor then look a family up directly, then
 * through its natural canonical target.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace MileTo;

/// <summary>
/// Budget currency code, which defaults to "CLP", plus the UF and USD rates expressed in CLP;
/// FromProject trims and uppercases the code.
/// </summary>
public sealed class CurrencyPolicy
{
    public string MonedaPresupuesto { get; set; } = "CLP";
    public decimal ValorUfClp { get; set; }
    public decimal TipoCambioUsdClp { get; set; }
}

public sealed class BudgetSettings
{
    public MarkupPolicy Markup { get; set; } = new MarkupPolicy();
    public ClosingPolicySelection? ClosingPolicy { get; set; }
    public CurrencyPolicy Currency { get; set; } = new CurrencyPolicy();
    /// <summary>
    /// Keys ignore case. FromProject adds either the raw suffix after "MarkupFactor_" or a
    /// normalized service family name.
    /// </summary>
    public Dictionary<string, decimal> PresentationFactorsByFamily { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public decimal DefaultPresentationFactor { get; set; } = 1m;

    /// <summary>
    /// Tries the normalized family first, then the canonical family that NaturalCanonicalTarget
    /// maps it to. If neither key is present, it returns DefaultPresentationFactor.
    /// </summary>
    public decimal ResolvePresentationFactor(string family)
    {
        string normalized = FamilyPresentationDefaults.Normalize(family);
        if (PresentationFactorsByFamily.TryGetValue(normalized, out decimal factor))
        {
            return factor;
        }

        string naturalTarget = FamilyPresentationDefaults.NaturalCanonicalTarget(normalized);
        if (PresentationFactorsByFamily.TryGetValue(naturalTarget, out decimal naturalFactor))
        {
            return naturalFactor;
        }

        return DefaultPresentationFactor;
    }

    /// <summary>
    /// Does the same two lookups as ResolvePresentationFactor but reports a miss as false instead
    /// of substituting the default. Callers can therefore tell an explicit factor from the
    /// fallback; on false, factor is 0.
    /// </summary>
    public bool TryResolvePresentationFactor(string family, out decimal factor)
    {
        string normalized = FamilyPresentationDefaults.Normalize(family);
        if (PresentationFactorsByFamily.TryGetValue(normalized, out factor))
        {
            return true;
        }

        string naturalTarget = FamilyPresentationDefaults.NaturalCanonicalTarget(normalized);
        return PresentationFactorsByFamily.TryGetValue(naturalTarget, out factor);
    }
    public decimal MetrosCuadrados { get; set; }
    public decimal HerramientasPct { get; set; }
    public decimal MermasPct { get; set; }
    public decimal FerreteriaPct { get; set; } = 5m;
    public bool FerreteriaActiva { get; set; }
    public CommercialCostingModel CommercialModel { get; set; }
    public bool AllowPartidaCommercialOverrides { get; set; } = true;
    public List<CommercialPartidaRule> CommercialPartidaRules { get; set; } = new List<CommercialPartidaRule>();
    /// <summary>
    /// Neither factory method fills this map or NegotiatedDiscounts; item ids are matched ignoring
    /// case.
    /// </summary>
    public Dictionary<string, decimal> FrozenSalesByItemId { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<NegotiatedDiscountRow> NegotiatedDiscounts { get; set; } = new List<NegotiatedDiscountRow>();
    public BudgetApuMode ApuMode { get; set; } = BudgetApuMode.CubicacionMasApuComplementarios;
    public decimal GastosOperacionalesClp { get; set; }
    public decimal ManoObraDotacionClp { get; set; }
    public decimal ManoObraDirectaDotacionClp { get; set; }
    public decimal ManualMaterialesUf { get; set; }
    public decimal ManualManoObraUf { get; set; }
    public decimal ManualEquiposUf { get; set; }
    public decimal ManualSubcontratosUf { get; set; }
    public decimal ManualHerramientasUf { get; set; }
    public decimal ManualMermasUf { get; set; }

    /// <summary>
    /// A null project is treated as an empty ProjectInfoRow. Herramientas, mermas and ferretería
    /// percentages pass through ClampPct, while markup percentages are copied unchanged. Partida
    /// rules are cloned so edits to the settings leave the project's list intact. An unparseable
    /// markup method becomes Components, and PoliticaCostosExcel alone also turns family factors
    /// on. Labour uses MoTotalClp when positive, else MoDirectaClp: total 0 with direct 500000
    /// gives 500000.
    /// </summary>
    public static BudgetSettings FromProject(ProjectInfoRow? project)
    {
        project ??= new ProjectInfoRow();
        var settings = new BudgetSettings
        {
            MetrosCuadrados = project.MetrosCuadrados,
            HerramientasPct = MarkupPolicy.ClampPct(project.HerramientasPct),
            MermasPct = MarkupPolicy.ClampPct(project.MermasPct),
            FerreteriaActiva = project.FerreteriaActiva,
            FerreteriaPct = MarkupPolicy.ClampPct(project.FerreteriaPct),
            CommercialModel = project.CommercialModel,
            AllowPartidaCommercialOverrides = project.AllowPartidaCommercialOverrides,
            CommercialPartidaRules = (project.CommercialPartidaRules ?? new List<CommercialPartidaRule>())
                .Select(x => x.Clone())
                .ToList(),
            ApuMode = ParseApuMode(project.ApuCostingMode),
            Markup = new MarkupPolicy
            {
                MarkupMethod = Enum.TryParse<MarkupMethod>(project.MarkupMethod, true, out MarkupMethod markupMethod)
                    ? markupMethod
                    : MarkupMethod.Components,
                GastosGeneralesPct = project.GastosGeneralesPct,
                UtilidadPct = project.UtilidadPct,
                ValorAgregadoEquiposPct = project.ValorAgregadoEquiposPct,
                PoliticaCostosExcel = project.PoliticaCostosExcel,
                FactoresPresentacionPorFamilia = project.UsarFactoresPresentacionFamilia || project.PoliticaCostosExcel,
                RiesgoPct = project.RiesgoPct,
                DescuentoPct = project.DescuentoPct,
                IvaPct = project.IvaPct,
                IncluirIvaEnTotal = project.IncluirIvaEnTotal
            },
            Currency = new CurrencyPolicy
            {
                MonedaPresupuesto = string.IsNullOrWhiteSpace(project.MonedaPresupuesto) ? "CLP" : project.MonedaPresupuesto.Trim().ToUpperInvariant(),
                ValorUfClp = project.ValorUfClp,
                TipoCambioUsdClp = project.TipoCambioUsdClp
            },
            ManoObraDotacionClp = project.MoTotalClp > 0m ? project.MoTotalClp : project.MoDirectaClp,
            ManoObraDirectaDotacionClp = project.MoDirectaClp
        };
        // When this flag is off, the factor map stays empty and DefaultPresentationFactor stays 1,
        // so every family resolves to 1.
        if (settings.Markup.FactoresPresentacionPorFamilia)
        {
            Dictionary<string, decimal>? projectFactors = project.Variables;
            decimal defaultFactor = project.MarkupFactorPorDefecto;
            if (projectFactors != null)
            {
                foreach (var kv in projectFactors)
                {
                    // A key such as "MarkupFactor_Pintura" yields family "Pintura"; a blank suffix
                    // is skipped. The stored value comes from ResolveFactor rather than straight
                    // from kv.Value.
                    if (!kv.Key.StartsWith("MarkupFactor_", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    string family = kv.Key["MarkupFactor_".Length..];
                    if (!string.IsNullOrWhiteSpace(family))
                    {
                        settings.PresentationFactorsByFamily[family] =
                            FamilyPresentationDefaults.ResolveFactor(projectFactors, family, defaultFactor);
                    }
                }
            }

            // Gives service families assigned to a canonical family that family's factor. Entries
            // are skipped when either side is blank, when the key is already canonical, or when
            // the target is not canonical. This pass runs after the variable pass and so
            // overwrites any entry with the same key.
            if (project.FamiliasPrecioAsignadas != null)
            {
                foreach (KeyValuePair<string, string> kv in project.FamiliasPrecioAsignadas)
                {
                    if (string.IsNullOrWhiteSpace(kv.Key) || string.IsNullOrWhiteSpace(kv.Value))
                    {
                        continue;
                    }

                    string serviceFamily = FamilyPresentationDefaults.Normalize(kv.Key);
                    if (FamilyPresentationDefaults.IsCanonical(serviceFamily))
                    {
                        continue;
                    }

                    string canonicalTarget = FamilyPresentationDefaults.Normalize(kv.Value);
                    if (!FamilyPresentationDefaults.IsCanonical(canonicalTarget))
                    {
                        continue;
                    }

                    settings.PresentationFactorsByFamily[serviceFamily] =
                        FamilyPresentationDefaults.ResolveFactor(projectFactors!, canonicalTarget, defaultFactor);
                }
            }

            // Replaces the initial default of 1 with what ResolveFactor returns for no specific
            // family, given MarkupFactorPorDefecto.
            settings.DefaultPresentationFactor = FamilyPresentationDefaults.ResolveFactor(projectFactors!, "", defaultFactor);
        }

        return settings;
    }

    /// <summary>
    /// Sets only gastos generales, utilidad and square metres. Every other property keeps its
    /// initializer, for example ApuMode CubicacionMasApuComplementarios and FerreteriaPct 5.
    /// </summary>
    public static BudgetSettings FromValues(decimal gastosGeneralesPct, decimal utilidadPct, decimal metrosCuadrados)
    {
        return new BudgetSettings
        {
            MetrosCuadrados = metrosCuadrados,
            Markup = new MarkupPolicy
            {
                GastosGeneralesPct = gastosGeneralesPct,
                UtilidadPct = utilidadPct
            }
        };
    }

    /// <summary>
    /// Enum names are matched first, ignoring case. Otherwise the value is trimmed and uppercased
    /// and compared with Spanish labels, with or without accents: "  apu manda " becomes "APU
    /// MANDA" and maps to ApuManda. Null or unknown text falls back to
    /// CubicacionMasApuComplementarios.
    /// </summary>
    public static BudgetApuMode ParseApuMode(string? value)
    {
        if (Enum.TryParse<BudgetApuMode>(value, true, out var parsed))
        {
            return parsed;
        }

        string normalized = (value ?? string.Empty).Trim().ToUpperInvariant();
        return normalized switch
        {
            "CUBICACION" or "CUBICACIÓN" or "CUBICACION MANDA" or "CUBICACIÓN MANDA" => BudgetApuMode.CubicacionManda,
            "APU" or "APU MANDA" => BudgetApuMode.ApuManda,
            "COMPLEMENTARIO" or "CUBICACION+APU" or "CUBICACIÓN+APU" or "CUBICACION MAS APU" => BudgetApuMode.CubicacionMasApuComplementarios,
            "MANUAL" => BudgetApuMode.Manual,
            _ => BudgetApuMode.CubicacionMasApuComplementarios
        };
    }
}
